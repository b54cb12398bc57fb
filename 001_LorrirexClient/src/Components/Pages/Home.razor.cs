/*
 * Renders the root chat page by building its render tree in code. Until the injected chat service
 * reports an authenticated user, it shows only a status line; after that it shows an app shell
 * with the sidebar, the chat area, an optional details panel and compass, and a call panel,
 * followed by the invite and create dialogs. Data is read fresh from the service on every render,
 * and the page itself holds only layout and dialog flags. Child events come back as EventCallbacks
 * bound to this component, and each handler either flips a flag or forwards the call to the
 * service. The page subscribes to the service's StateChanged event before initializing it and
 * unsubscribes on disposal.
 */
using Lorrirex.Client.Components.Shared;
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lorrirex.Client.Components.Pages;

[Route("/")]
public class Home : ComponentBase, IDisposable
{
    private bool _sidebarCollapsed;
    private bool _mobileNavOpen;
    private bool _mobileDetailsOpen;
    private bool _isCreateDialogOpen;
    private bool _isInviteOpen;
    private bool _isCompassOpen;
    private bool _isSearchOpen;
    /// <summary>
    /// Set by OpenCreateDialog just before the create dialog opens, and passed to it as
    /// InitialKind.
    /// </summary>
    private ConversationKind _createInitialKind;
    /// <summary>
    /// Becomes true only after Chat.InitializeAsync completes, which switches the signed-out text
    /// from "Loading…" to "Redirecting to sign in…".
    /// </summary>
    private bool _sessionChecked;
    /// <summary>
    /// Starts true, so the details panel is docked by default; it feeds both AppShellClass and
    /// ChatArea.IsDetailsOpen.
    /// </summary>
    private bool _isDetailsOpen = true;
    /// <summary>
    /// Largest attachment accepted client-side.
    /// </summary>
    private const long MaxAttachmentBytes = 25L * 1024 * 1024;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private LorrirexChatService Chat { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are literal constants tied to each source position, and Blazor's diffing
    /// matches on them. Keep each one fixed and unique when editing; computed or reused numbers
    /// would make the renderer pair up the wrong frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Signed-out state: only this placeholder, using sequence numbers 0 to 4, is emitted, and
        // the method returns before any shell, panel or dialog is built.
        if (!Chat.IsAuthenticated)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "lorrirex-login");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "style", "color:var(--text-3);font-size:13px");
            builder.AddContent(4, _sessionChecked ? "Redirecting to sign in…" : "Loading…");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Callbacks created with this as receiver make Blazor re-render the page after each
        // handler runs, so flag-only handlers need no StateHasChanged call.
        var factory = EventCallback.Factory;

        builder.OpenElement(5, "div");
        // The layout flags reach CSS only through this class string; see AppShellClass.
        builder.AddAttribute(6, "class", AppShellClass);

        builder.OpenComponent<ChannelSidebar>(7);
        builder.AddComponentParameter(8, nameof(ChannelSidebar.Conversations), Chat.Conversations);
        builder.AddComponentParameter(9, nameof(ChannelSidebar.ActiveConversationId), Chat.ActiveConversationId);
        builder.AddComponentParameter(10, nameof(ChannelSidebar.CurrentUser), Chat.CurrentUser);
        builder.AddComponentParameter(11, nameof(ChannelSidebar.People), Chat.ReachableUsers);
        builder.AddComponentParameter(12, nameof(ChannelSidebar.UnreadCounts), Chat.UnreadCounts);
        builder.AddComponentParameter(13, nameof(ChannelSidebar.OnlineUserIds), Chat.OnlineUserIds);
        builder.AddComponentParameter(14, nameof(ChannelSidebar.IsConnected), Chat.IsConnected);
        builder.AddComponentParameter(15, nameof(ChannelSidebar.IsServerConnected), Chat.IsServerConnected);
        builder.AddComponentParameter(16, nameof(ChannelSidebar.ConnectionRoute), Chat.ConnectionRoute);
        builder.AddComponentParameter(17, nameof(ChannelSidebar.OnSelectConversation), factory.Create<string>(this, SelectConversation));
        builder.AddComponentParameter(18, nameof(ChannelSidebar.OnNew), factory.Create<ConversationKind>(this, OpenCreateDialog));
        // The sidebar and the create dialog both route to CreateConversationAsync, which closes
        // the dialog and the mobile nav either way.
        builder.AddComponentParameter(19, nameof(ChannelSidebar.OnCreateConversation), factory.Create<ConversationCreateViewModel>(this, CreateConversationAsync));
        // Collapse here and expand from ChatArea (OnExpandSidebar) both call ToggleSidebar, so
        // they rely on the flag's current value being in sync.
        builder.AddComponentParameter(20, nameof(ChannelSidebar.OnToggleCollapse), factory.Create(this, ToggleSidebar));
        builder.AddComponentParameter(21, nameof(ChannelSidebar.OnClose), factory.Create(this, CloseMobileNav));
        builder.AddComponentParameter(22, nameof(ChannelSidebar.OnLogout), factory.Create(this, LogoutAsync));
        builder.AddComponentParameter(23, nameof(ChannelSidebar.ShowAdminSettings), Chat.IsCurrentUserAdmin);
        builder.AddComponentParameter(24, nameof(ChannelSidebar.OnOpenSettings), factory.Create(this, OpenSettings));
        builder.AddComponentParameter(25, nameof(ChannelSidebar.CanCreateChannels), Chat.Capabilities.CanCreateChannels);
        builder.AddComponentParameter(26, nameof(ChannelSidebar.CanCreateGroups), Chat.Capabilities.CanCreateGroups);
        builder.CloseComponent();

        builder.OpenComponent<ChatArea>(28);
        builder.AddComponentParameter(29, nameof(ChatArea.Conversation), Chat.ActiveConversation);
        builder.AddComponentParameter(30, nameof(ChatArea.CurrentUser), Chat.CurrentUser);
        builder.AddComponentParameter(31, nameof(ChatArea.Users), Chat.Users);
        builder.AddComponentParameter(32, nameof(ChatArea.OnlineUserIds), Chat.OnlineUserIds);
        builder.AddComponentParameter(33, nameof(ChatArea.Messages), Chat.ActiveMessages);
        builder.AddComponentParameter(34, nameof(ChatArea.IsConnected), Chat.IsConnected);
        // Uploads are gated on the server connection rather than on IsConnected.
        builder.AddComponentParameter(35, nameof(ChatArea.CanUploadFiles), Chat.IsServerConnected);
        builder.AddComponentParameter(36, nameof(ChatArea.ErrorMessage), Chat.ErrorMessage);
        builder.AddComponentParameter(37, nameof(ChatArea.ServerBaseUrl), Chat.ServerBaseUrl);
        builder.AddComponentParameter(38, nameof(ChatArea.IsInsecureConnection), Chat.IsInsecureConnection);
        // Null when there is no current user.
        builder.AddComponentParameter(39, nameof(ChatArea.CurrentUserId), Chat.CurrentUser?.Id);
        builder.AddComponentParameter(40, nameof(ChatArea.TypingText), TypingText);
        builder.AddComponentParameter(41, nameof(ChatArea.ReplyTarget), Chat.ReplyTarget);
        builder.AddComponentParameter(42, nameof(ChatArea.IsLoadingOlder), Chat.IsLoadingOlder);
        builder.AddComponentParameter(43, nameof(ChatArea.HistoryExhausted), Chat.IsHistoryExhausted);
        builder.AddComponentParameter(44, nameof(ChatArea.OnLoadOlder), factory.Create(this, LoadOlderAsync));
        builder.AddComponentParameter(45, nameof(ChatArea.CanCall), CanCall);
        builder.AddComponentParameter(46, nameof(ChatArea.IsDetailsOpen), _isDetailsOpen);
        builder.AddComponentParameter(47, nameof(ChatArea.IsSidebarCollapsed), _sidebarCollapsed);
        builder.AddComponentParameter(48, nameof(ChatArea.OnOpenConversations), factory.Create(this, OpenMobileNav));
        builder.AddComponentParameter(49, nameof(ChatArea.OnToggleDetails), factory.Create(this, ToggleDetails));
        builder.AddComponentParameter(50, nameof(ChatArea.OnOpenMobileDetails), factory.Create(this, OpenMobileDetails));
        builder.AddComponentParameter(51, nameof(ChatArea.OnOpenInvite), factory.Create(this, OpenInvite));
        builder.AddComponentParameter(52, nameof(ChatArea.OnExpandSidebar), factory.Create(this, ToggleSidebar));
        builder.AddComponentParameter(53, nameof(ChatArea.OnSendMessage), factory.Create<string>(this, SendMessageAsync));
        builder.AddComponentParameter(54, nameof(ChatArea.OnRetry), factory.Create(this, RetryAsync));
        builder.AddComponentParameter(55, nameof(ChatArea.OnAttachFile), factory.Create<IBrowserFile>(this, AttachFileAsync));
        builder.AddComponentParameter(56, nameof(ChatArea.OnTyping), factory.Create(this, SendTypingAsync));
        builder.AddComponentParameter(57, nameof(ChatArea.OnCancelReply), factory.Create(this, CancelReply));
        builder.AddComponentParameter(58, nameof(ChatArea.OnReply), factory.Create<ChatMessageViewModel>(this, Reply));
        builder.AddComponentParameter(59, nameof(ChatArea.OnDelete), factory.Create<string>(this, DeleteMessageAsync));
        builder.AddComponentParameter(60, nameof(ChatArea.OnEdit), factory.Create<MessageEditViewModel>(this, EditMessageAsync));
        builder.AddComponentParameter(61, nameof(ChatArea.OnStartCall), factory.Create<bool>(this, StartCallAsync));
        builder.AddComponentParameter(62, nameof(ChatArea.OnDismissError), factory.Create(this, DismissError));
        builder.AddComponentParameter(63, nameof(ChatArea.IsSearchOpen), _isSearchOpen);
        builder.AddComponentParameter(64, nameof(ChatArea.OnToggleSearch), factory.Create(this, ToggleSearch));
        builder.AddComponentParameter(65, nameof(ChatArea.OnCloseSearch), factory.Create(this, CloseSearch));
        builder.AddComponentParameter(66, nameof(ChatArea.MentionCandidates), MentionCandidates);
        builder.CloseComponent();

        // The details panel is built only when a conversation is active. _isDetailsOpen keeps its
        // value regardless, so the shell class can still say docked.
        if (Chat.ActiveConversation is not null)
        {
            builder.OpenComponent<DetailsPanel>(67);
            builder.AddComponentParameter(68, nameof(DetailsPanel.Conversation), Chat.ActiveConversation);
            builder.AddComponentParameter(69, nameof(DetailsPanel.Users), Chat.Users);
            builder.AddComponentParameter(70, nameof(DetailsPanel.CurrentUser), Chat.CurrentUser);
            builder.AddComponentParameter(71, nameof(DetailsPanel.SharedFiles), SharedFiles);
            builder.AddComponentParameter(72, nameof(DetailsPanel.OnOpenFile), factory.Create<ChatMessageViewModel>(this, OpenFileAsync));
            builder.AddComponentParameter(73, nameof(DetailsPanel.OnOpenInvite), factory.Create(this, OpenInvite));
            builder.AddComponentParameter(74, nameof(DetailsPanel.OnRemoveParticipant), factory.Create<string>(this, RemoveParticipantAsync));
            builder.AddComponentParameter(75, nameof(DetailsPanel.OnChangeRole), factory.Create<ParticipantRoleViewModel>(this, ChangeRoleAsync));
            builder.AddComponentParameter(76, nameof(DetailsPanel.OnLeave), factory.Create(this, LeaveConversationAsync));
            builder.AddComponentParameter(77, nameof(DetailsPanel.OnDelete), factory.Create(this, DeleteConversationAsync));
            builder.AddComponentParameter(78, nameof(DetailsPanel.OnClose), factory.Create(this, CloseDetails));
            builder.AddComponentParameter(79, nameof(DetailsPanel.OnOpenCompass), factory.Create(this, OpenCompass));
            builder.AddComponentParameter(80, nameof(DetailsPanel.OnNavigated), factory.Create(this, CloseMobileDetails));
            builder.CloseComponent();
        }

        // The pattern binds a non-null conversation. If the compass flag stays true while no
        // conversation is active, nothing is drawn until one becomes active again.
        if (_isCompassOpen && Chat.ActiveConversation is { } compassConversation)
        {
            builder.OpenComponent<FriendCompass>(81);
            builder.AddComponentParameter(82, nameof(FriendCompass.Conversation), compassConversation);
            builder.AddComponentParameter(83, nameof(FriendCompass.OnClose), factory.Create(this, CloseCompass));
            builder.CloseComponent();
        }

        // The call panel, beside the chat while a call rings or runs.
        builder.OpenComponent<CallPanel>(96);
        builder.CloseComponent();

        // Closes the shell div, so both dialogs below sit outside the shell. They are always in
        // the tree, and their visibility is passed as IsOpen.
        builder.CloseElement();

        builder.OpenComponent<InviteDialog>(84);
        builder.AddComponentParameter(85, nameof(InviteDialog.IsOpen), _isInviteOpen);
        builder.AddComponentParameter(86, nameof(InviteDialog.Conversation), Chat.ActiveConversation);
        builder.AddComponentParameter(87, nameof(InviteDialog.CurrentUser), Chat.CurrentUser);
        builder.AddComponentParameter(88, nameof(InviteDialog.OnClose), factory.Create(this, CloseInvite));
        builder.AddComponentParameter(89, nameof(InviteDialog.OnInvite), factory.Create<ParticipantInviteViewModel>(this, InviteParticipantAsync));
        builder.CloseComponent();

        builder.OpenComponent<CreateConversationDialog>(90);
        builder.AddComponentParameter(91, nameof(CreateConversationDialog.IsOpen), _isCreateDialogOpen);
        builder.AddComponentParameter(92, nameof(CreateConversationDialog.InitialKind), _createInitialKind);
        builder.AddComponentParameter(93, nameof(CreateConversationDialog.CurrentUser), Chat.CurrentUser);
        builder.AddComponentParameter(94, nameof(CreateConversationDialog.OnClose), factory.Create(this, CloseCreateDialog));
        builder.AddComponentParameter(95, nameof(CreateConversationDialog.OnCreateConversation), factory.Create<ConversationCreateViewModel>(this, CreateConversationAsync));
        builder.CloseComponent();
    }

    /// <summary>
    /// The handler is attached before awaiting initialization, so state changes raised during
    /// InitializeAsync already trigger re-renders. If InitializeAsync throws, _sessionChecked stays
    /// false and the placeholder keeps saying "Loading…".
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Chat.StateChanged += OnChatStateChanged;
        await Chat.InitializeAsync();
        _sessionChecked = true;
    }

    public void Dispose()
    {
        // Detaches the handler, so the service no longer invokes it on this disposed page.
        Chat.StateChanged -= OnChatStateChanged;
    }

    /// <summary>
    /// Calls need both a live connection and an open conversation.
    /// </summary>
    private bool CanCall => Chat.IsConnected && Chat.ActiveConversation is not null;

    // Every shared file in the open conversation.
    private IReadOnlyList<ChatMessageViewModel> SharedFiles =>
        Chat.ActiveMessages.Where(m => m.Attachment is not null && !m.IsDeleted).ToList();

    /// <summary>
    /// Service methods return ValueTask and are converted with AsTask to match the Task-returning
    /// delegates the callbacks are built from. The same pattern recurs below.
    /// </summary>
    private Task OpenFileAsync(ChatMessageViewModel message) => Chat.OpenAttachmentAsync(message).AsTask();

    /// <summary>
    /// For example, collapsed with details docked gives "lorrirex-app lorrirex-collapsed
    /// lorrirex-details-docked".
    /// </summary>
    private string AppShellClass =>
        "lorrirex-app"
        + (_sidebarCollapsed ? " lorrirex-collapsed" : "")
        + (_isDetailsOpen ? " lorrirex-details-docked" : "")
        + (_mobileNavOpen ? " lorrirex-m-nav-open" : "")
        + (_mobileDetailsOpen ? " lorrirex-m-details-open" : "");

    /// <summary>
    /// Builds the typing line from the count of names. Zero gives null, one gives "X is typing…",
    /// two give "X and Y are typing…", and three or more give "Several people are typing…" without
    /// listing any names.
    /// </summary>
    private string? TypingText
    {
        get
        {
            var names = Chat.TypingUserNames;
            return names.Count switch
            {
                0 => null,
                1 => $"{names[0]} is typing…",
                2 => $"{names[0]} and {names[1]} are typing…",
                _ => "Several people are typing…",
            };
        }
    }

    // Human members of the open conversation the user may @-mention.
    private IReadOnlyList<LorrirexUser> MentionCandidates
    {
        get
        {
            // With no open conversation there is nobody to mention, so an empty array is returned.
            var conversation = Chat.ActiveConversation;
            if (conversation is null) return Array.Empty<LorrirexUser>();

            // Only active participants whose endpoint is a user count, matched by exact ordinal
            // id.
            var memberIds = conversation.Participants
                .Where(participant => participant.Status == ConversationParticipantStatus.Active
                    && participant.Endpoint.Kind == EndpointKind.User)
                .Select(participant => participant.Endpoint.Id)
                .ToHashSet(StringComparer.Ordinal);
            // Filters the known users down to those members and drops the current user and anyone
            // with an empty UserName. For example, active members {u1, u2, u3}, where the current
            // user is u1 and u3 has no user name, yield only u2.
            return Chat.Users
                .Where(user => memberIds.Contains(user.Id)
                    && user.Id != Chat.CurrentUser?.Id
                    && !string.IsNullOrEmpty(user.UserName))
                .ToList();
        }
    }

    private void ToggleSearch() => _isSearchOpen = !_isSearchOpen;

    private void CloseSearch() => _isSearchOpen = false;

    private void CloseMobileDetails() => _mobileDetailsOpen = false;

    private void ToggleSidebar() => _sidebarCollapsed = !_sidebarCollapsed;

    private void ToggleDetails() => _isDetailsOpen = !_isDetailsOpen;

    private void OpenMobileNav() => _mobileNavOpen = true;

    private void CloseMobileNav() => _mobileNavOpen = false;

    private void OpenMobileDetails() => _mobileDetailsOpen = true;

    /// <summary>
    /// Closing details also closes the mobile details drawer, so both views agree.
    /// </summary>
    private void CloseDetails()
    {
        _isDetailsOpen = false;
        _mobileDetailsOpen = false;
    }

    private void OpenInvite() => _isInviteOpen = true;

    private void CloseInvite() => _isInviteOpen = false;

    /// <summary>
    /// Opening the compass closes the mobile details drawer it was launched from.
    /// </summary>
    private void OpenCompass()
    {
        _isCompassOpen = true;
        _mobileDetailsOpen = false;
    }

    private void CloseCompass() => _isCompassOpen = false;

    private Task SendMessageAsync(string text) => Chat.SendMessageAsync(text).AsTask();

    private Task LoadOlderAsync() => Chat.LoadOlderAsync().AsTask();

    private Task RetryAsync() => Chat.RetryAsync().AsTask();

    private void DismissError() => Chat.ClearError();

    private Task SendTypingAsync() => Chat.SendTypingAsync().AsTask();

    private void Reply(ChatMessageViewModel message) => Chat.SetReplyTarget(message);

    private void CancelReply() => Chat.SetReplyTarget(null);

    private Task DeleteMessageAsync(string messageId) => Chat.DeleteMessageAsync(messageId).AsTask();

    /// <summary>
    /// Unpacks the edit into the id and the new text the service expects.
    /// </summary>
    private Task EditMessageAsync(MessageEditViewModel edit) => Chat.EditMessageAsync(edit.MessageId, edit.NewText).AsTask();

    private Task StartCallAsync(bool video) => Chat.StartCallAsync(video).AsTask();

    /// <summary>
    /// Enforces the size limit, copies the whole browser file into memory, then hands the buffer to
    /// the service. Any failure is reported through the service's client error instead of escaping
    /// the callback.
    /// </summary>
    private async Task AttachFileAsync(IBrowserFile file)
    {
        // Files over 25 MiB are rejected before any read. The size in the message uses integer
        // division, so a 31,457,280-byte file shows as "30 MB" and a 26.9 MiB file as "26 MB".
        if (file.Size > MaxAttachmentBytes)
        {
            Chat.ReportClientError($"{file.Name} is too large ({file.Size / 1048576} MB). The limit is 25 MB.");
            return;
        }

        try
        {
            // The capacity cast to int cannot overflow here, because the size was already checked
            // against MaxAttachmentBytes.
            using var buffer = new MemoryStream((int)file.Size);
            // Passing the same limit to OpenReadStream keeps the browser stream capped at the
            // value checked above. The source is disposed before the send starts.
            await using (var source = file.OpenReadStream(MaxAttachmentBytes))
            {
                await source.CopyToAsync(buffer);
            }

            // Rewinds after the copy, so the service reads from the first byte and not from the
            // end.
            buffer.Position = 0;
            // Empty or whitespace content types fall back to the generic binary type.
            var contentType = string.IsNullOrWhiteSpace(file.ContentType)
                ? "application/octet-stream"
                : file.ContentType;
            // The buffer is disposed when this method exits, so it is valid only for the duration
            // of this call.
            await Chat.SendFileAsync(buffer, file.Name, contentType);
        }
        catch (Exception ex)
        {
            // Exceptions from reading or sending end up here, and the message includes the file
            // name and the exception text.
            Chat.ReportClientError($"Could not attach {file.Name}. {ex.Message}");
        }
    }

    private Task LogoutAsync() => Chat.LogoutAsync().AsTask();

    /// <summary>
    /// Leaves the chat page for the admin route. StateChanged stays subscribed until Dispose.
    /// </summary>
    private void OpenSettings() => Nav.NavigateTo("/admin");

    /// <summary>
    /// Choosing a conversation also closes the mobile nav drawer.
    /// </summary>
    private void SelectConversation(string conversationId)
    {
        Chat.SelectConversation(conversationId);
        _mobileNavOpen = false;
    }

    /// <summary>
    /// Both flags are cleared before the service call starts, so the dialog and drawer stay closed
    /// whether creation succeeds or fails.
    /// </summary>
    private Task CreateConversationAsync(ConversationCreateViewModel request)
    {
        _isCreateDialogOpen = false;
        _mobileNavOpen = false;

        return Chat.CreateConversationAsync(
            request.Kind,
            request.Title,
            request.Topic,
            request.ParticipantUserIds,
            request.NewContactNames).AsTask();
    }

    private Task InviteParticipantAsync(ParticipantInviteViewModel request)
    {
        return Chat.InviteParticipantAsync(
            request.ConversationId,
            request.ParticipantUserId,
            request.NewContactName).AsTask();
    }

    /// <summary>
    /// Acts on the active conversation. With none selected it completes at once and does nothing.
    /// </summary>
    private Task RemoveParticipantAsync(string userId)
    {
        var conversationId = Chat.ActiveConversationId;
        return conversationId is null ? Task.CompletedTask : Chat.RemoveParticipantAsync(conversationId, userId).AsTask();
    }

    /// <summary>
    /// Same rule as removal: without an active conversation id the role change is skipped.
    /// </summary>
    private Task ChangeRoleAsync(ParticipantRoleViewModel change)
    {
        var conversationId = Chat.ActiveConversationId;
        return conversationId is null
            ? Task.CompletedTask
            : Chat.UpdateParticipantRoleAsync(conversationId, change.UserId, change.Role).AsTask();
    }

    /// <summary>
    /// The id is read first, and the mobile details drawer is closed even when there is no active
    /// conversation to leave.
    /// </summary>
    private Task LeaveConversationAsync()
    {
        var conversationId = Chat.ActiveConversationId;
        _mobileDetailsOpen = false;
        return conversationId is null ? Task.CompletedTask : Chat.LeaveConversationAsync(conversationId).AsTask();
    }

    /// <summary>
    /// Mirrors leaving: it closes the drawer and deletes only when a conversation is active.
    /// </summary>
    private Task DeleteConversationAsync()
    {
        var conversationId = Chat.ActiveConversationId;
        _mobileDetailsOpen = false;
        return conversationId is null ? Task.CompletedTask : Chat.DeleteConversationAsync(conversationId).AsTask();
    }

    /// <summary>
    /// The kind is stored before the open flag is set, so the dialog's first open render already
    /// sees the chosen kind.
    /// </summary>
    private void OpenCreateDialog(ConversationKind kind)
    {
        _createInitialKind = kind;
        _isCreateDialogOpen = true;
    }

    private void CloseCreateDialog() => _isCreateDialogOpen = false;

    /// <summary>
    /// The service can raise StateChanged outside the renderer's context, so InvokeAsync dispatches
    /// StateHasChanged onto it. The returned task is not awaited.
    /// </summary>
    private void OnChatStateChanged() => InvokeAsync(StateHasChanged);
}
