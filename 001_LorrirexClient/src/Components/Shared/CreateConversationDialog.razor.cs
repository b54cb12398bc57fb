/*
 * A modal dialog for starting a direct message, a group or a channel, drawn by hand in
 * BuildRenderTree and handing the finished request to the parent through OnCreateConversation.
 * Opening the dialog (IsOpen changing from false to true) resets the form in OnParametersSet, and
 * closing it resets it again in CloseAsync. One PeopleSearch, created in OnInitialized, feeds both
 * the direct-message list and the member picker. The search box text goes to it through
 * OnFilterInput, and it asks for a re-render when results arrive. Chat's discovery mode chooses
 * the footer: invite-only servers send contact requests, and the others start a chat by username
 * at once.
 */
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lorrirex.Client.Components.Shared;

/// <summary>
/// Holds the form state between renders and disposes the shared people search along with the
/// component.
/// </summary>
public class CreateConversationDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Group or channel name; Create stays disabled while it is empty or whitespace, and it is
    /// trimmed when sent.
    /// </summary>
    private string _title = "";
    /// <summary>
    /// Optional topic; whitespace-only is sent as null rather than as an empty string.
    /// </summary>
    private string _topic = "";
    /// <summary>
    /// Username typed in the footer. The same field serves both the contact request and the
    /// start-by-username path.
    /// </summary>
    private string _newContactName = "";
    /// <summary>
    /// Text of the search box, kept so the input can show it and so ShowSearch keeps the box
    /// visible once something is typed, even if the results shrink to four or fewer.
    /// </summary>
    private string _memberFilter = "";

    /// <summary>
    /// Ids chosen in the member picker. Filtering does not touch this set, so choices stay selected
    /// while hidden by a search. Only SetKind, Reset and reopening clear it.
    /// </summary>
    private readonly HashSet<string> _selectedMemberIds = new(StringComparer.Ordinal);

    [Inject] private LorrirexChatService Chat { get; set; } = null!;
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public LorrirexUser? CurrentUser { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Receives the finished request; the dialog closes itself right after this callback completes.
    /// </summary>
    [Parameter] public EventCallback<ConversationCreateViewModel> OnCreateConversation { get; set; }
    /// <summary>
    /// Read only when the dialog opens; switching tabs afterwards does not change it.
    /// </summary>
    [Parameter] public ConversationKind InitialKind { get; set; }

    /// The kinds of conversation the dialog offers, in the order they are shown.
    private static readonly ConversationKind[] _modes = [ConversationKind.Direct, ConversationKind.Group, ConversationKind.Channel];

    /// <summary>
    /// The tab currently shown. Direct draws the contact list, and Group and Channel share the room
    /// form.
    /// </summary>
    private ConversationKind _kind;

    /// <summary>
    /// IsOpen from the previous parameter set, so OnParametersSet can tell a fresh opening from a
    /// re-render while the dialog is already open.
    /// </summary>
    private bool _wasOpen;

    /// The people search behind both the direct-message list and the member
    /// picker (groups, channels).
    private PeopleSearch _people = null!;

    /// <summary>
    /// Blocks a second contact request while one is in flight, whether from Enter or from the
    /// button.
    /// </summary>
    private bool _isSendingRequest;
    /// <summary>
    /// Message about the last contact request, shown under the footer; null hides it.
    /// </summary>
    private string? _requestOutcome;

    /// In invite-only mode you message people you already added — there's no
    /// directory to browse, only the contact list and the username field.
    private bool IsInviteOnly => Chat.DiscoveryMode == LorrirexDiscoveryMode.Invite;

    /// Contact requests you've sent that haven't been answered yet. Withdrawing
    /// one is the same call as removing a contact, so this lives here, where the
    /// pending requests are.
    private IReadOnlyList<LorrirexContactEntry> PendingRequests
        => [.. Chat.Contacts.Where(contact => contact.State == LorrirexContactState.Outgoing)];

    /// Who to show in the list: everyone (searched server-side) when the server
    /// lists everyone, otherwise only contacts sorted by name, minus yourself either way.
    private IReadOnlyList<LorrirexUser> PickableUsers
        => Chat.ListsEveryone
            ? [.. _people.Results.Where(user => user.Id != CurrentUser?.Id)]
            : [.. _people.Results.Where(user => user.Id != CurrentUser?.Id).OrderBy(user => user.DisplayName, StringComparer.OrdinalIgnoreCase)];

    /// Whether to bother showing a search box: a server that lists everyone, a
    /// filter already typed in, or more than four people to pick from.
    private bool ShowSearch => Chat.ListsEveryone || _memberFilter.Length > 0 || PickableUsers.Count > 4;

    /// <summary>
    /// Nothing is emitted while closed, so the dialog has no DOM at all until IsOpen is set. The
    /// fixed sequence numbers let the renderer match elements between renders, and loop bodies
    /// reuse theirs on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsOpen)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lorrirex-modal-scrim");
        // A click on the dark backdrop closes the dialog, with the same reset as the close button.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "lorrirex-modal");
        // Stops clicks inside the panel from bubbling up to the backdrop, so they do not close the
        // dialog.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "lorrirex-modal-head");
        builder.AddMarkupContent(8, "<div style=\"flex:1;min-width:0\"><div class=\"lorrirex-modal-title\">New conversation</div><div class=\"lorrirex-modal-desc\">Start a direct message, group, or channel.</div></div>");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "lorrirex-icon-btn");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddAttribute(12, "aria-label", "Close");
        builder.AddMarkupContent(13, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M18 6 6 18M6 6l12 12\"></path></svg>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "lorrirex-modal-pad");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "lorrirex-seg");
        // Each lambda captures its own loop variable, so every tab button switches to its own
        // kind.
        foreach (var mode in _modes)
        {
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", mode == _kind ? "is-active" : null);
            // Switching tabs goes through SetKind, which clears the form even when the same tab is
            // clicked again.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetKind(mode)));
            builder.AddContent(22, ModeLabel(mode));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (_kind == ConversationKind.Direct)
        {
            RenderDirectPane(builder);
        }
        else
        {
            RenderRoomPane(builder);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Lists people to message directly. In invite-only mode it also lists outgoing requests with a
    /// way to withdraw each one, and the footer offers either a contact request or a
    /// start-by-username field.
    /// </summary>
    private void RenderDirectPane(RenderTreeBuilder builder)
    {
        if (ShowSearch)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "lorrirex-modal-pad");
            builder.AddAttribute(25, "style", "padding-top:0");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "lorrirex-field");
            builder.AddAttribute(28, "style", "height:36px");
            builder.AddMarkupContent(29, "<svg viewBox=\"0 0 24 24\" width=\"15\" height=\"15\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><circle cx=\"11\" cy=\"11\" r=\"7\"></circle><path d=\"m21 21-4.3-4.3\"></path></svg>");
            builder.OpenElement(30, "input");
            builder.AddAttribute(31, "placeholder", Chat.ListsEveryone ? "Search the directory" : "Search your contacts");
            builder.AddAttribute(32, "value", _memberFilter);
            // Bound by hand rather than two-way, because every keystroke must also reach the
            // people search as a new query.
            builder.AddAttribute(33, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFilterInput));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "lorrirex-modal-body");
        // PickableUsers is rebuilt on each access, filtering out the current user and sorting
        // contacts when the server does not list everyone.
        foreach (var user in PickableUsers)
        {
            // Falls back to the id so a user without a display name still gets a readable row and
            // avatar initials.
            var name = string.IsNullOrWhiteSpace(user.DisplayName) ? user.Id : user.DisplayName;

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "lorrirex-invite-row");
            builder.AddAttribute(38, "role", "button");
            builder.AddAttribute(39, "tabindex", "0");
            // The whole row is clickable, and the Message button does the same thing.
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CreateDirectAsync(user.Id)));

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "lorrirex-avatar-wrap");
            builder.OpenComponent<UserAvatar>(43);
            builder.AddComponentParameter(44, "UserId", user.Id);
            builder.AddComponentParameter(45, "Name", name);
            builder.AddComponentParameter(46, "Size", 34);
            builder.CloseComponent();
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "lorrirex-dot lorrirex-dot-" + (Chat.IsUserOnline(user.Id) ? "online" : "offline"));
            builder.AddAttribute(50, "style", "width:9px;height:9px");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "style", "flex:1;min-width:0");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "lorrirex-invite-name");
            builder.AddContent(56, name);
            builder.CloseElement();
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "lorrirex-invite-sub");
            builder.AddContent(60, string.IsNullOrWhiteSpace(user.UserName) ? "Direct message" : "@" + user.UserName);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "class", "lorrirex-add-btn");
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CreateDirectAsync(user.Id)));
            // Without stopping propagation, a click on Message would also reach the row and start
            // the conversation twice.
            builder.AddEventStopPropagationAttribute(65, "onclick", true);
            builder.AddContent(66, "Message");
            builder.CloseElement();

            builder.CloseElement();
        }

        // Paging button for the search. It is disabled while a page loads, so repeated clicks
        // cannot request the same page again.
        if (_people.HasMore)
        {
            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "class", "lorrirex-btn lorrirex-btn-ghost");
            builder.AddAttribute(69, "style", "width:100%;margin-top:6px");
            builder.AddAttribute(70, "disabled", _people.IsLoading);
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _people.LoadMoreAsync));
            builder.AddContent(72, _people.IsLoading ? "Loading…" : "Show more");
            builder.CloseElement();
        }

        // Hidden during a load, so an empty list is not reported as no results while a search is
        // still running.
        if (PickableUsers.Count == 0 && !_people.IsLoading)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "lorrirex-field-value");
            builder.AddAttribute(75, "style", "text-align:center;padding:24px 12px");
            // A filter that is only spaces counts as no filter here, so the text explains an empty
            // server or an empty contact list instead.
            builder.AddContent(76, _memberFilter.Trim().Length > 0
                ? "No one matches."
                : Chat.ListsEveryone
                    ? "No one else is on this server yet. Once a colleague signs up they appear here."
                    : "No contacts yet. Add someone by their username below; once they accept, you can message them.");
            builder.CloseElement();
        }

        // Shown only in invite-only mode, where outgoing requests are how people get into the
        // contact list at all.
        if (IsInviteOnly && PendingRequests.Count > 0)
        {
            builder.AddMarkupContent(77, "<div class=\"lorrirex-section-label\" style=\"padding-top:14px\">Waiting for an answer</div>");
            foreach (var request in PendingRequests)
            {
                var person = request.User;

                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "lorrirex-invite-row");
                builder.OpenComponent<UserAvatar>(80);
                builder.AddComponentParameter(81, "UserId", person.Id);
                builder.AddComponentParameter(82, "Name", person.DisplayName);
                builder.AddComponentParameter(83, "Size", 34);
                builder.CloseComponent();

                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "style", "flex:1;min-width:0");
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "lorrirex-invite-name");
                builder.AddContent(89, person.DisplayName);
                builder.CloseElement();
                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "class", "lorrirex-invite-sub");
                builder.AddContent(93, "Request sent");
                builder.AddContent(94, string.IsNullOrWhiteSpace(person.UserName) ? "" : " · @" + person.UserName);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(96, "button");
                builder.AddAttribute(97, "class", "lorrirex-msg-action danger");
                builder.AddAttribute(98, "title", "Withdraw the request");
                // Withdraws the request by removing the contact; AsTask turns the returned value
                // into a Task that the event callback can await.
                builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Chat.RemoveContactAsync(person.Id).AsTask()));
                builder.AddContent(100, "Cancel");
                builder.CloseElement();

                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "lorrirex-modal-foot");
        if (IsInviteOnly)
        {
            builder.OpenElement(103, "input");
            builder.AddAttribute(104, "class", "lorrirex-input");
            builder.AddAttribute(105, "placeholder", "Add a contact by username");
            // Enter in this field does what the button beside it does, chosen again by mode in
            // OnNewContactKeyDown.
            builder.AddAttribute(106, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnNewContactKeyDown));
            builder.AddAttribute(107, "value", BindConverter.FormatValue(_newContactName));
            // Two-way binding: each input event writes the text back to the field.
            // SetUpdatesAttributeName tells the renderer that this event updates value, so
            // re-renders do not overwrite what is being typed.
            builder.AddAttribute(108, "oninput", EventCallback.Factory.CreateBinder(this, value => _newContactName = value, _newContactName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "class", "lorrirex-btn lorrirex-btn-accent");
            // Disabled while empty or while a request is pending. SendContactRequestAsync checks
            // both conditions again for the Enter path.
            builder.AddAttribute(112, "disabled", string.IsNullOrWhiteSpace(_newContactName) || _isSendingRequest);
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendContactRequestAsync));
            builder.AddContent(114, "Send request");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(115, "input");
            builder.AddAttribute(116, "class", "lorrirex-input");
            builder.AddAttribute(117, "placeholder", "Start a chat by username");
            builder.AddAttribute(118, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnNewContactKeyDown));
            builder.AddAttribute(119, "value", BindConverter.FormatValue(_newContactName));
            builder.AddAttribute(120, "oninput", EventCallback.Factory.CreateBinder(this, value => _newContactName = value, _newContactName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "class", "lorrirex-btn lorrirex-btn-accent");
            builder.AddAttribute(124, "disabled", string.IsNullOrWhiteSpace(_newContactName));
            // Sends the typed name rather than an id; the parent is left to resolve it into a
            // user.
            builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateDirectWithNewContactAsync));
            builder.AddContent(126, "Start");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Kept after a tab switch only if the tab is Direct again; SetKind, Reset and reopening
        // all set it to null.
        if (_requestOutcome != null)
        {
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "lorrirex-field-hint");
            builder.AddAttribute(129, "style", "margin:0;padding:0 18px 14px");
            builder.AddContent(130, _requestOutcome);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Form for groups and channels. The two differ only in their labels and placeholders, and
    /// _kind travels with the request.
    /// </summary>
    private void RenderRoomPane(RenderTreeBuilder builder)
    {
        var isChannel = _kind == ConversationKind.Channel;

        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "class", "lorrirex-modal-pad");
        builder.AddAttribute(133, "style", "display:flex;flex-direction:column;gap:12px;padding-top:0");

        builder.OpenElement(134, "div");
        builder.OpenElement(135, "div");
        builder.AddAttribute(136, "class", "lorrirex-field-label");
        builder.AddContent(137, isChannel ? "Channel name" : "Group name");
        builder.CloseElement();
        builder.OpenElement(139, "input");
        builder.AddAttribute(140, "class", "lorrirex-input");
        builder.AddAttribute(141, "placeholder", isChannel ? "e.g. general" : "e.g. Design team");
        builder.AddAttribute(142, "value", BindConverter.FormatValue(_title));
        builder.AddAttribute(143, "oninput", EventCallback.Factory.CreateBinder(this, value => _title = value, _title));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(145, "div");
        builder.AddMarkupContent(146, "<div class=\"lorrirex-field-label\">Topic</div>");
        builder.OpenElement(147, "input");
        builder.AddAttribute(148, "class", "lorrirex-input");
        builder.AddAttribute(149, "placeholder", "What's this " + (isChannel ? "channel" : "group") + " about?");
        builder.AddAttribute(150, "value", BindConverter.FormatValue(_topic));
        builder.AddAttribute(151, "oninput", EventCallback.Factory.CreateBinder(this, value => _topic = value, _topic));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(153, "div");
        builder.AddMarkupContent(154, "<div class=\"lorrirex-field-label\">Members</div>");
        if (ShowSearch)
        {
            builder.OpenElement(155, "div");
            builder.AddAttribute(156, "class", "lorrirex-field");
            builder.AddAttribute(157, "style", "height:36px;margin-bottom:6px");
            builder.AddMarkupContent(158, "<svg viewBox=\"0 0 24 24\" width=\"15\" height=\"15\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><circle cx=\"11\" cy=\"11\" r=\"7\"></circle><path d=\"m21 21-4.3-4.3\"></path></svg>");
            builder.OpenElement(159, "input");
            builder.AddAttribute(160, "placeholder", Chat.ListsEveryone ? "Search the directory" : "Filter people");
            builder.AddAttribute(161, "value", _memberFilter);
            builder.AddAttribute(162, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFilterInput));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(163, "div");
        builder.AddAttribute(164, "class", "lorrirex-member-picker");
        // The empty message comes before the options, and it cannot appear when options exist,
        // since both depend on the same PickableUsers count.
        if (PickableUsers.Count == 0 && !_people.IsLoading)
        {
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "lorrirex-field-value is-muted");
            builder.AddAttribute(167, "style", "padding:8px");
            builder.AddContent(168, _memberFilter.Trim().Length > 0
                ? "No one matches."
                : Chat.ListsEveryone
                    ? "Nobody else is on this server yet."
                    : "Only contacts can be added, and you have none yet.");
            builder.CloseElement();
        }

        foreach (var candidate in PickableUsers)
        {
            // Membership is checked against the selection set, so a person picked earlier still
            // shows as selected after a search brings them back.
            var isSelected = _selectedMemberIds.Contains(candidate.Id);

            builder.OpenElement(169, "button");
            builder.AddAttribute(170, "type", "button");
            builder.AddAttribute(171, "class", "lorrirex-member-option " + (isSelected ? "is-selected" : ""));
            // Toggling only changes the set; the event callback re-renders afterwards, which
            // updates the check mark and the count below.
            builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleMember(candidate.Id)));
            builder.OpenComponent<UserAvatar>(173);
            builder.AddComponentParameter(174, "UserId", candidate.Id);
            builder.AddComponentParameter(175, "Name", candidate.DisplayName);
            builder.AddComponentParameter(176, "Size", 26);
            builder.CloseComponent();
            builder.OpenElement(178, "span");
            builder.AddAttribute(179, "class", "lorrirex-member-option-name");
            builder.AddContent(180, candidate.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(182, "<span class=\"lorrirex-member-check\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"3\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M20 6 9 17l-5-5\"></path></svg></span>");
            builder.CloseElement();
        }

        if (_people.HasMore)
        {
            builder.OpenElement(183, "button");
            builder.AddAttribute(184, "type", "button");
            builder.AddAttribute(185, "class", "lorrirex-btn lorrirex-btn-ghost");
            builder.AddAttribute(186, "style", "width:100%");
            builder.AddAttribute(187, "disabled", _people.IsLoading);
            builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _people.LoadMoreAsync));
            builder.AddContent(189, _people.IsLoading ? "Loading…" : "Show more");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(191, "div");
        builder.AddAttribute(192, "class", "lorrirex-field-hint");
        // The count includes selected people hidden by the current filter. For example, picking
        // two people and then searching for a third still reads "2 selected, plus you."
        builder.AddContent(193, _selectedMemberIds.Count == 0
            ? "Just you for now — people can be added later."
            : $"{_selectedMemberIds.Count} selected, plus you.");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "lorrirex-modal-foot");
        builder.AddAttribute(196, "style", "justify-content:flex-end");
        builder.OpenElement(197, "button");
        builder.AddAttribute(198, "class", "lorrirex-btn lorrirex-btn-ghost");
        // Clear empties the room form and the member filter and keeps the kind.
        builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetKind(_kind)));
        builder.AddContent(200, "Clear");
        builder.CloseElement();
        builder.OpenElement(202, "button");
        builder.AddAttribute(203, "class", "lorrirex-btn lorrirex-btn-accent");
        // Members are optional and the title is required, so an empty member set still allows
        // Create.
        builder.AddAttribute(204, "disabled", string.IsNullOrWhiteSpace(_title));
        builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateRoomAsync));
        builder.AddContent(206, "Create");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Chat is injected before this runs, so the search can be built here, and this runs before the
    /// first OnParametersSet, which calls Reset on it. InvokeAsync puts StateHasChanged on the
    /// component's dispatcher, so the search may report changes from any thread.
    /// </summary>
    protected override void OnInitialized()
    {
        _people = new PeopleSearch(Chat, () => InvokeAsync(StateHasChanged));
    }

    public void Dispose() => _people.Dispose();

    /// <summary>
    /// A null input value becomes an empty string, so the filter and the query are never null.
    /// </summary>
    private void OnFilterInput(ChangeEventArgs args)
    {
        _memberFilter = args.Value?.ToString() ?? "";
        _people.SetQuery(_memberFilter);
    }

    /// <summary>
    /// Remove reports whether the id was present. If it was not, it is added, so one click selects
    /// and the next one deselects.
    /// </summary>
    private void ToggleMember(string userId)
    {
        if (!_selectedMemberIds.Remove(userId))
        {
            _selectedMemberIds.Add(userId);
        }
    }

    /// <summary>
    /// Resets only on a closed-to-open change. Parent re-renders while the dialog is open keep the
    /// text and the selection, and each new opening starts from InitialKind with a fresh search.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (IsOpen && !_wasOpen)
        {
            _kind = InitialKind;
            _title = "";
            _topic = "";
            _newContactName = "";
            _memberFilter = "";
            _requestOutcome = null;
            _selectedMemberIds.Clear();
            // Clears results and paging left over from the last opening; Reset does not touch the
            // search.
            _people.Reset();
        }

        // Updated on every parameter set, including while closed, so the next opening is detected
        // again.
        _wasOpen = IsOpen;
    }

    /// Adds a contact, by username. The server decides the outcome: either the
    /// person is a contact right away, or it's a request that has to be accepted.
    private async Task SendContactRequestAsync()
    {
        // Surrounding spaces and every leading @ are removed, so " @@ana " becomes "ana". A name
        // that ends up empty, or a request already running, returns without calling the server.
        var name = _newContactName.Trim().TrimStart('@');
        if (name.Length == 0 || _isSendingRequest)
        {
            return;
        }

        _isSendingRequest = true;
        try
        {
            // The flag is set before this await, and the render after the synchronous part of the
            // handler shows the button disabled for the whole round trip.
            var sent = await Chat.RequestContactAsync(name);
            if (sent)
            {
                _newContactName = "";
                // The contact list is searched by username, ignoring case, to learn whether the
                // server accepted at once or left a pending request. If no entry matches, the
                // message falls back to the typed name.
                var contact = Chat.Contacts.FirstOrDefault(contact =>
                    string.Equals(contact.User.UserName, name, StringComparison.OrdinalIgnoreCase));
                _requestOutcome = contact?.State == LorrirexContactState.Accepted
                    ? $"{contact.User.DisplayName} is now a contact. You can message them."
                    : $"Request sent to {contact?.User.DisplayName ?? name}. You can message them once they accept.";
            }
            else
            {
                // On failure the service's error text is moved into the dialog and cleared from
                // the service, so it shows here and not elsewhere.
                _requestOutcome = Chat.ErrorMessage;
                Chat.ClearError();
            }
        }
        finally
        {
            // Runs even when the request throws, so the button cannot stay disabled.
            _isSendingRequest = false;
        }
    }

    /// <summary>
    /// Clears the form before telling the parent. The people search and the send flag are left as
    /// they are; the search is reset on the next opening.
    /// </summary>
    private async Task CloseAsync()
    {
        Reset();
        await OnClose.InvokeAsync();
    }

    private async Task CreateDirectAsync(string userId)
    {
        // A direct conversation has no title or topic, and the chosen user's id is its only
        // member.
        await OnCreateConversation.InvokeAsync(new ConversationCreateViewModel(ConversationKind.Direct, null, null, [userId], []));
        await CloseAsync();
    }

    private async Task CreateDirectWithNewContactAsync()
    {
        if (string.IsNullOrWhiteSpace(_newContactName))
        {
            return;
        }

        // The id list is empty and the typed name goes in the last list; only surrounding
        // whitespace is trimmed.
        await OnCreateConversation.InvokeAsync(new ConversationCreateViewModel(ConversationKind.Direct, null, null, [], [_newContactName.Trim()]));
        await CloseAsync();
    }

    /// <summary>
    /// All keys other than Enter are ignored.
    /// </summary>
    private async Task OnNewContactKeyDown(KeyboardEventArgs e)
    {
        if (e.Key != "Enter")
        {
            return;
        }

        // Follows the footer that is showing: a contact request in invite-only mode, otherwise a
        // direct chat with the typed name.
        if (IsInviteOnly)
        {
            await SendContactRequestAsync();
        }
        else
        {
            await CreateDirectWithNewContactAsync();
        }
    }

    private async Task CreateRoomAsync()
    {
        // Repeats the disabled state of the Create button.
        if (string.IsNullOrWhiteSpace(_title))
        {
            return;
        }

        await OnCreateConversation.InvokeAsync(new ConversationCreateViewModel(
            _kind,
            _title.Trim(),
            string.IsNullOrWhiteSpace(_topic) ? null : _topic.Trim(),
            [.. _selectedMemberIds],
            []));

        await CloseAsync();
    }

    /// <summary>
    /// Clears every form field for the new tab. The search is reset only when a filter had been
    /// typed, so switching tabs without a filter keeps the loaded results instead of fetching them
    /// again.
    /// </summary>
    private void SetKind(ConversationKind kind)
    {
        _kind = kind;
        _title = "";
        _topic = "";
        _newContactName = "";
        _requestOutcome = null;
        _selectedMemberIds.Clear();
        if (_memberFilter.Length > 0)
        {
            _memberFilter = "";
            _people.Reset();
        }
    }

    /// <summary>
    /// Returns to the Direct tab with an empty form and selection. Reopening sets the tab from
    /// InitialKind anyway.
    /// </summary>
    private void Reset()
    {
        _kind = ConversationKind.Direct;
        _title = "";
        _topic = "";
        _newContactName = "";
        _memberFilter = "";
        _requestOutcome = null;
        _selectedMemberIds.Clear();
    }

    /// <summary>
    /// The default arm gives "Group" for Group and for any other value.
    /// </summary>
    private static string ModeLabel(ConversationKind kind) => kind switch
    {
        ConversationKind.Direct => "Direct",
        ConversationKind.Channel => "Channel",
        _ => "Group"
    };
}
