/*
 * Shows a modal for adding people to a conversation, building its markup directly in
 * BuildRenderTree. Text typed in the search box goes to a PeopleSearch helper. Its results are
 * filtered to drop the current user and anyone already active in the conversation, then shown as
 * rows with presence and an Add button. Picking a listed user or typing a username raises OnInvite
 * with a ParticipantInviteViewModel, and this component does not perform the invite itself.
 * OnParametersSet resets the dialog state each time it goes from closed to open, and Dispose
 * releases the helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lorrirex.Client.Components.Shared;

public class InviteDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Created in OnInitialized, so it holds null! until then. Blazor runs OnInitialized before the
    /// first render, which is what lets InvitableUsers and BuildRenderTree use it without checks.
    /// </summary>
    private PeopleSearch _people = null!;
    /// <summary>
    /// Holds IsOpen from the previous parameter pass. OnParametersSet compares against it so the
    /// reset happens only on the false-to-true edge, not on every parent re-render while the dialog
    /// stays open.
    /// </summary>
    private bool _wasOpen;

    [Inject]
    private LorrirexChatService Chat { get; set; } = null!;

    [Parameter]
    public bool IsOpen { get; set; }

    [Parameter]
    public Conversation? Conversation { get; set; }

    [Parameter]
    public LorrirexUser? CurrentUser { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    [Parameter]
    public EventCallback<ParticipantInviteViewModel> OnInvite { get; set; }

    /// <summary>
    /// Mirrors the search input; besides feeding the helper it decides which empty-state message is
    /// shown.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// Username typed in the footer field; AddNewContactAsync clears it once the invite is raised.
    /// </summary>
    private string _newContactName = "";
    /// <summary>
    /// Ordinal set of user ids already invited since the dialog opened. It is cleared when the dialog
    /// reopens, since it may then be for another conversation.
    /// </summary>
    private readonly HashSet<string> _addedUserIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Whitespace-only text counts as empty; for example "  " makes this false, which disables the
    /// footer button and makes AddNewContactAsync return early.
    /// </summary>
    private bool CanAddNewContact => Conversation is not null && !string.IsNullOrWhiteSpace(_newContactName);

    private IEnumerable<LorrirexUser> InvitableUsers
    {
        get
        {
            if (Conversation is null)
            {
                return Array.Empty<LorrirexUser>();
            }

            // Drops the current user by Id and any user whose address matches the endpoint of an
            // Active participant; participants in any other status do not hide a user. The query
            // is lazy and is re-evaluated on every read of the property.
            var users = _people.Results
                .Where(user => CurrentUser is null || user.Id != CurrentUser.Id)
                .Where(user => !Conversation.Participants.Any(participant =>
                    participant.Status == ConversationParticipantStatus.Active &&
                    participant.Endpoint.IsSameEndpoint(user.Address)));
            // When ListsEveryone is true the helper's own order is kept; otherwise rows are sorted
            // by display name.
            return Chat.ListsEveryone ? users : users.OrderBy(user => user.DisplayName);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing is rendered while closed or without a conversation. Sequence numbers are
        // constants tied to source positions, so the renderer can diff consistently between
        // renders.
        if (IsOpen && Conversation is not null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "lorrirex-modal-scrim");
            // A click on the backdrop closes the dialog; the inner panel stops propagation of
            // onclick so clicks inside it do not reach this handler.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCloseAsync));

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "lorrirex-modal");
            builder.AddEventStopPropagationAttribute(5, "onclick", true);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "lorrirex-modal-head");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "style", "flex:1");
            builder.AddMarkupContent(10, "<div class=\"lorrirex-modal-title\">Add people</div>\n");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "lorrirex-modal-desc");
            builder.AddContent(13, "to ");
            builder.AddContent(14, Conversation.Title);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "lorrirex-icon-btn sm");
            builder.AddAttribute(18, "title", "Close");
            builder.AddAttribute(19, "aria-label", "Close");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCloseAsync));
            builder.AddMarkupContent(21, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.9\" stroke-linecap=\"round\"><path d=\"M18 6 6 18M6 6l12 12\"></path></svg>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "style", "flex:none;padding:14px 18px 6px");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "lorrirex-field");
            builder.AddMarkupContent(27, "<svg viewBox=\"0 0 24 24\" width=\"16\" height=\"16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.9\" stroke-linecap=\"round\"><circle cx=\"11\" cy=\"11\" r=\"7\"></circle>\n<path d=\"m21 21-4.3-4.3\"></path></svg>\n");
            builder.OpenElement(28, "input");
            builder.AddAttribute(29, "placeholder", Chat.ListsEveryone ? "Search the directory" : "Search by name");
            builder.AddAttribute(30, "value", _search);
            builder.AddAttribute(31, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInput));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "lorrirex-modal-body");
            // Materialised once so the count check and the row loop work on the same filtered
            // list.
            var results = InvitableUsers.ToList();
            // The empty message appears only when loading has finished; while a search is loading
            // with no results the body stays blank apart from the Show more button. The message
            // uses the trimmed search, so a search of only spaces still reads as no search.
            if (results.Count == 0 && !_people.IsLoading)
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "lorrirex-field-value");
                builder.AddAttribute(37, "style", "padding:22px 8px;text-align:center;color:var(--text-4)");
                builder.AddContent(38, _search.Trim().Length > 0 ? "No one matches." : "Everyone you know is already here.");
                builder.CloseElement();
            }
            else
            {
                // Every row reuses the same sequence numbers and has no key, so rows are matched
                // to earlier renders by position.
                foreach (var user in results)
                {
                    var isOnline = Chat.IsUserOnline(user.Id);
                    var dotClass = isOnline ? "online" : "offline";
                    var presenceLabel = isOnline ? "Online" : "Offline";

                    builder.OpenElement(39, "div");
                    builder.AddAttribute(40, "class", "lorrirex-invite-row");

                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", "lorrirex-avatar-wrap");
                    builder.OpenComponent<UserAvatar>(43);
                    builder.AddComponentParameter(44, "UserId", user.Id);
                    builder.AddComponentParameter(45, "Name", user.DisplayName);
                    builder.AddComponentParameter(46, "Size", 34);
                    builder.CloseComponent();
                    builder.AddMarkupContent(47, "\n");
                    builder.OpenElement(48, "span");
                    builder.AddAttribute(49, "class", "lorrirex-dot lorrirex-dot-" + dotClass);
                    builder.AddAttribute(50, "style", "width:9px;height:9px");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(51, "\n");

                    builder.OpenElement(52, "div");
                    builder.AddAttribute(53, "style", "flex:1;min-width:0");
                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "lorrirex-invite-name");
                    builder.AddContent(56, user.DisplayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(57, "\n");
                    builder.OpenElement(58, "div");
                    builder.AddAttribute(59, "class", "lorrirex-invite-sub");
                    builder.AddContent(60, presenceLabel);
                    builder.CloseElement();
                    builder.CloseElement();

                    // Users invited during this opening show an "Added" marker instead of a button
                    // until the dialog is reopened.
                    if (_addedUserIds.Contains(user.Id))
                    {
                        builder.AddMarkupContent(61, "<span class=\"lorrirex-added\"><svg viewBox=\"0 0 24 24\" width=\"15\" height=\"15\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M20 6 9 17l-5-5\"></path></svg>\n Added\n</span>");
                    }
                    else
                    {
                        builder.OpenElement(62, "button");
                        builder.AddAttribute(63, "class", "lorrirex-add-btn");
                        // foreach gives each iteration its own user variable, so each button's
                        // lambda invites the user of its own row.
                        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddExistingAsync(user.Id)));
                        builder.AddContent(65, "Add");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }

            // The button is disabled while loading, which keeps it from starting another
            // LoadMoreAsync before the current one ends.
            if (_people.HasMore)
            {
                builder.OpenElement(66, "button");
                builder.AddAttribute(67, "class", "lorrirex-btn lorrirex-btn-ghost");
                builder.AddAttribute(68, "style", "width:100%;margin-top:6px");
                builder.AddAttribute(69, "disabled", _people.IsLoading);
                builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _people.LoadMoreAsync));
                builder.AddContent(71, _people.IsLoading ? "Loading…" : "Show more");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(72, "\n");

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "lorrirex-modal-foot");
            builder.OpenElement(75, "input");
            builder.AddAttribute(76, "class", "lorrirex-input");
            builder.AddAttribute(77, "placeholder", "Add by username");
            builder.AddAttribute(78, "value", _newContactName);
            builder.AddAttribute(79, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnNewContactInput));
            builder.AddAttribute(80, "style", "flex:1;min-width:0");
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n");
            builder.OpenElement(82, "button");
            builder.AddAttribute(83, "class", "lorrirex-add-btn lorrirex-btn-accent");
            builder.AddAttribute(84, "disabled", !CanAddNewContact);
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewContactAsync));
            builder.AddContent(86, "Add");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    protected override void OnInitialized()
        => _people = new(Chat, () => InvokeAsync(StateHasChanged));

    protected override void OnParametersSet()
    {
        // Reopening may target another conversation, so the search text, added set and helper are
        // reset here rather than when closing.
        if (IsOpen && !_wasOpen)
        {
            _search = "";
            _addedUserIds.Clear();
            _people.Reset();
        }

        // Updated on every pass so the next opening is detected again after a close.
        _wasOpen = IsOpen;
    }

    public void Dispose() => _people.Dispose();

    private void OnSearchInput(ChangeEventArgs args)
    {
        // A null input value becomes "" so _search never holds null.
        _search = args.Value?.ToString() ?? "";
        _people.SetQuery(_search);
    }

    private void OnNewContactInput(ChangeEventArgs args)
        => _newContactName = args.Value?.ToString() ?? "";

    private Task OnCloseAsync() => OnClose.InvokeAsync();

    /// <summary>
    /// Guards against a second invite for the same user. The id is recorded before awaiting, so a
    /// repeated click while the handler is still running returns here.
    /// </summary>
    private async Task AddExistingAsync(string userId)
    {
        if (Conversation is null || _addedUserIds.Contains(userId))
        {
            return;
        }

        _addedUserIds.Add(userId);
        // An existing user is invited by id with no username; AddNewContactAsync does the reverse.
        await OnInvite.InvokeAsync(new ParticipantInviteViewModel(Conversation.Id, userId, null));
    }

    private async Task AddNewContactAsync()
    {
        if (!CanAddNewContact)
        {
            return;
        }

        // The username is trimmed, and the field is cleared before awaiting so the input empties
        // even while the handler runs. Conversation is non-null because CanAddNewContact was
        // checked above.
        var value = _newContactName.Trim();
        _newContactName = "";
        await OnInvite.InvokeAsync(new ParticipantInviteViewModel(Conversation!.Id, null, value));
    }
}
