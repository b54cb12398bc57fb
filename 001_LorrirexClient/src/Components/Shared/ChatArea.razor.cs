using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lorrirex.Client.Components.Shared;

/// <summary>
/// The conversation column: header, optional message search, message stream,
/// and message input.
/// </summary>
public class ChatArea : ComponentBase
{
    [Parameter] public Conversation? Conversation { get; set; }
    [Parameter] public LorrirexUser? CurrentUser { get; set; }
    /// <summary>
    /// Collection parameters default to empty instances, so children are always handed a non-null
    /// list or set, even before the parent supplies one.
    /// </summary>
    [Parameter] public IReadOnlyList<LorrirexUser> Users { get; set; } = Array.Empty<LorrirexUser>();
    [Parameter] public IReadOnlySet<string> OnlineUserIds { get; set; } = new HashSet<string>();
    [Parameter] public bool IsConnected { get; set; }

    /// <summary>True when the logged-in user may upload files.</summary>
    [Parameter] public bool CanUploadFiles { get; set; }
    [Parameter] public string? ErrorMessage { get; set; }
    [Parameter] public bool IsInsecureConnection { get; set; }
    /// <summary>Whether the message search panel is shown.</summary>
    [Parameter] public bool IsSearchOpen { get; set; }
    [Parameter] public EventCallback OnToggleSearch { get; set; }
    [Parameter] public EventCallback OnCloseSearch { get; set; }
    [Parameter] public IReadOnlyList<ChatMessageViewModel> Messages { get; set; } = Array.Empty<ChatMessageViewModel>();
    /// <summary>
    /// There is no usable default. The parent must always set this, because the message list
    /// receives it unchanged to tell the user's own messages apart.
    /// </summary>
    [Parameter] public string CurrentUserId { get; set; } = default!;
    [Parameter] public string? TypingText { get; set; }
    [Parameter] public string ServerBaseUrl { get; set; } = "";

    /// <summary>The message currently being replied to; passed to the composer.</summary>
    [Parameter] public ChatMessageViewModel? ReplyTarget { get; set; }

    /// <summary>Whether the logged-in user may place calls.</summary>
    [Parameter] public bool CanCall { get; set; }

    /// <summary>Whether an older-history fetch is in flight.</summary>
    [Parameter] public bool IsLoadingOlder { get; set; }

    /// <summary>True once no older history remains to be fetched.</summary>
    [Parameter] public bool HistoryExhausted { get; set; }

    /// <summary>Requests the next page of older history.</summary>
    [Parameter] public EventCallback OnLoadOlder { get; set; }

    /// <summary>Whether the contextual-details panel is open; forwarded to the header.</summary>
    [Parameter] public bool IsDetailsOpen { get; set; }

    /// <summary>True while the sidebar is collapsed; forwarded to the header.</summary>
    [Parameter] public bool IsSidebarCollapsed { get; set; }

    // The header callbacks below are forwarded to ChatHeader unchanged.
    /// <summary>Opens the conversation list.</summary>
    [Parameter] public EventCallback OnOpenConversations { get; set; }

    /// <summary>Opens/closes the contextual-details panel on the current conversation.</summary>
    [Parameter] public EventCallback OnToggleDetails { get; set; }

    /// <summary>Shows the details panel on mobile.</summary>
    [Parameter] public EventCallback OnOpenMobileDetails { get; set; }

    /// <summary>Opens the share-invite modal.</summary>
    [Parameter] public EventCallback OnOpenInvite { get; set; }

    /// <summary>Brings back the collapsed sidebar.</summary>
    [Parameter] public EventCallback OnExpandSidebar { get; set; }

    /// <summary>The composer's submit.</summary>
    [Parameter] public EventCallback<string> OnSendMessage { get; set; }

    [Parameter] public EventCallback OnRetry { get; set; }

    /// <summary>Composer attach; forwarded to the message input.</summary>
    [Parameter] public EventCallback<IBrowserFile> OnAttachFile { get; set; }

    /// <summary>Raised by the composer while the user types.</summary>
    [Parameter] public EventCallback OnTyping { get; set; }

    /// <summary>Clears the current reply target.</summary>
    [Parameter] public EventCallback OnCancelReply { get; set; }

    [Parameter] public EventCallback OnDismissError { get; set; }

    /// <summary>Row actions forwarded from the message list.</summary>
    [Parameter] public EventCallback<ChatMessageViewModel> OnReply { get; set; }
    /// <summary>
    /// Delete passes only the message id as a string, while edit passes a MessageEditViewModel.
    /// </summary>
    [Parameter] public EventCallback<string> OnDelete { get; set; }
    [Parameter] public EventCallback<MessageEditViewModel> OnEdit { get; set; }

    /// <summary>Call button in the header.</summary>
    [Parameter] public EventCallback<bool> OnStartCall { get; set; }
    [Parameter] public IReadOnlyList<LorrirexUser> MentionCandidates { get; set; } = Array.Empty<LorrirexUser>();

    /// <summary>
    /// The chat service is used here only to work out the conversation title for the composer.
    /// Everything else the children show comes in through parameters.
    /// </summary>
    [Inject] private LorrirexChatService Chat { get; set; } = default!;

    /// <summary>
    /// Sequence numbers must stay fixed literals tied to each call site, because Blazor's diff
    /// matches frames by sequence. Computing them or reusing one across branches makes the renderer
    /// rebuild child components and lose their state. Gaps such as the missing 40 are harmless, so
    /// new calls can take unused numbers without renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Children render in this order inside one main element: header, optional search, message
        // list, composer. Moving a block changes both DOM order and layout.
        builder.OpenElement(0, "main");
        builder.AddAttribute(1, "class", "lorrirex-main");

        // The header gets connection, error and permission state plus every header callback
        // unchanged. This component handles none of those events itself.
        builder.OpenComponent<ChatHeader>(2);
        builder.AddComponentParameter(3, "Conversation", Conversation);
        builder.AddComponentParameter(4, "CurrentUser", CurrentUser);
        builder.AddComponentParameter(5, "Users", Users);
        builder.AddComponentParameter(6, "OnlineUserIds", OnlineUserIds);
        builder.AddComponentParameter(7, "IsConnected", IsConnected);
        builder.AddComponentParameter(8, "ErrorMessage", ErrorMessage);
        builder.AddComponentParameter(9, "ServerBaseUrl", ServerBaseUrl);
        builder.AddComponentParameter(10, "IsInsecureConnection", IsInsecureConnection);
        builder.AddComponentParameter(11, "CanCall", CanCall);
        builder.AddComponentParameter(12, "CanSearch", CanUploadFiles);
        builder.AddComponentParameter(13, "IsSearchOpen", IsSearchOpen);
        builder.AddComponentParameter(14, "OnToggleSearch", OnToggleSearch);
        builder.AddComponentParameter(15, "IsDetailsOpen", IsDetailsOpen);
        builder.AddComponentParameter(16, "IsSidebarCollapsed", IsSidebarCollapsed);
        builder.AddComponentParameter(17, "OnOpenConversations", OnOpenConversations);
        builder.AddComponentParameter(18, "OnToggleDetails", OnToggleDetails);
        builder.AddComponentParameter(19, "OnOpenMobileDetails", OnOpenMobileDetails);
        builder.AddComponentParameter(20, "OnOpenInvite", OnOpenInvite);
        builder.AddComponentParameter(21, "OnExpandSidebar", OnExpandSidebar);
        builder.AddComponentParameter(22, "OnRetry", OnRetry);
        builder.AddComponentParameter(23, "OnStartCall", OnStartCall);
        builder.CloseComponent();

        // The search panel exists only while IsSearchOpen is true. Closing it removes the
        // MessageSearch component, so any query or results it held are discarded, and reopening
        // starts fresh. Its sequence 24 stays reserved whether or not the branch runs.
        if (IsSearchOpen)
        {
            builder.OpenComponent<MessageSearch>(24);
            builder.AddComponentParameter(25, "Conversation", Conversation);
            builder.AddComponentParameter(26, "OnClose", OnCloseSearch);
            builder.CloseComponent();
        }

        // ErrorMessage goes to both the header and the message list. OnDismissError is wired only
        // to the list, so dismissing happens there.
        builder.OpenComponent<ChatMessageList>(27);
        builder.AddComponentParameter(28, "Messages", Messages);
        builder.AddComponentParameter(29, "ErrorMessage", ErrorMessage);
        builder.AddComponentParameter(30, "CurrentUserId", CurrentUserId);
        builder.AddComponentParameter(31, "TypingText", TypingText);
        builder.AddComponentParameter(32, "Conversation", Conversation);
        builder.AddComponentParameter(33, "IsLoadingOlder", IsLoadingOlder);
        builder.AddComponentParameter(34, "HistoryExhausted", HistoryExhausted);
        builder.AddComponentParameter(35, "OnLoadOlder", OnLoadOlder);
        builder.AddComponentParameter(36, "OnReply", OnReply);
        builder.AddComponentParameter(37, "OnDelete", OnDelete);
        builder.AddComponentParameter(38, "OnEdit", OnEdit);
        builder.AddComponentParameter(39, "OnDismissError", OnDismissError);
        builder.CloseComponent();

        // The composer reads IsConnected and CanUploadFiles directly, so the parent alone decides
        // whether sending and attaching are allowed.
        builder.OpenComponent<MessageInput>(41);
        builder.AddComponentParameter(42, "IsConnected", IsConnected);
        // The composer receives a flag instead of the conversation itself, so it can tell the
        // no-conversation state apart without depending on the Conversation type.
        builder.AddComponentParameter(43, "HasConversation", Conversation is not null);
        builder.AddComponentParameter(44, "CanUploadFiles", CanUploadFiles);
        // DisplayTitle is called only when a conversation is present, so the service never sees
        // null. With no conversation the composer gets a null title and kind.
        builder.AddComponentParameter(45, "ConversationTitle", Conversation is null ? null : Chat.DisplayTitle(Conversation));
        builder.AddComponentParameter(46, "ConversationKind", Conversation?.Kind);
        builder.AddComponentParameter(47, "ReplyTarget", ReplyTarget);
        builder.AddComponentParameter(48, "MentionCandidates", MentionCandidates);
        builder.AddComponentParameter(49, "OnSendMessage", OnSendMessage);
        builder.AddComponentParameter(50, "OnAttachFile", OnAttachFile);
        builder.AddComponentParameter(51, "OnTyping", OnTyping);
        builder.AddComponentParameter(52, "OnCancelReply", OnCancelReply);
        builder.CloseComponent();

        builder.CloseElement();
    }
}
