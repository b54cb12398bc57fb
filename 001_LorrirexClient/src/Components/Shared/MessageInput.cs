/*
 * Renders a Blazor message composer: a textarea, an attach control, a send button, an optional
 * reply bar and an @mention popup. Each input event stores the text, recomputes the mention
 * matches and raises OnTyping. After the first render, the textarea and a .NET reference are
 * passed to the lorrirexUi script so it can call SubmitFromKeyboard and OnMentionKey. The mention
 * state is shared by the render, key, input and send paths, and the popup's open state is reported
 * to the script only when it changes. Sending clears the box, calls the parent and puts the text
 * back if the parent throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Lorrirex.Client.Services;            

namespace Lorrirex.Client.Components.Shared
{
    using ConversationKindValue = ConversationKind;

    public class MessageInput : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Raw SVG markup, emitted through AddMarkupContent so the browser renders it as elements
        /// rather than as escaped text.
        /// </summary>
        private const string PaperclipIcon = "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M21.44 11.05l-9.19 9.19a6 6 0 0 1-8.49-8.49l9.19-9.19a4 4 0 0 1 5.66 5.66l-9.2 9.19a2 2 0 0 1-2.83-2.83l8.49-8.48\"></path></svg>";
        private const string SendIcon = "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M12 19V5M5 12l7-7 7 7\"></path></svg>";
        private const string CloseIcon = "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M18 6 6 18M6 6l12 12\"></path></svg>";

        /// <summary>
        /// Used for every lorrirexUi call: binding, popup state, focus, resizing and unbinding.
        /// </summary>
        [Inject]
        private IJSRuntime JS { get; set; } = default!;

        [Parameter]
        public bool IsConnected { get; set; }
        [Parameter]
        public bool HasConversation { get; set; }
        [Parameter]
        public bool CanUploadFiles { get; set; }
        [Parameter]
        public string? ConversationTitle { get; set; }
        [Parameter]
        public ConversationKind? ConversationKind { get; set; }
        [Parameter]
        public ChatMessageViewModel? ReplyTarget { get; set; }
        /// <summary>
        /// Receives the text exactly as typed; if the handler throws, SendAsync restores the text
        /// and rethrows.
        /// </summary>
        [Parameter]
        public EventCallback<string> OnSendMessage { get; set; }
        /// <summary>
        /// Receives only args.File; while this handler runs, _isAttaching disables further
        /// attaching.
        /// </summary>
        [Parameter]
        public EventCallback<IBrowserFile> OnAttachFile { get; set; }
        /// <summary>
        /// Signals local typing; raised on every input.
        /// </summary>
        [Parameter]
        public EventCallback OnTyping { get; set; }
        /// <summary>
        /// The cancel button in the reply bar invokes this directly.
        /// </summary>
        [Parameter]
        public EventCallback OnCancelReply { get; set; }

        /// <summary>
        /// Candidates for the @mention popup. An empty list disables mentions; the composer stays a plain
        /// textarea either way.
        /// </summary>
        [Parameter]
        public IReadOnlyList<LorrirexUser> MentionCandidates { get; set; } = Array.Empty<LorrirexUser>();

        /// <summary>
        /// Ignores empty selections and any selection made while an earlier attach is still
        /// running. The finally block clears the flag even when the callback throws, so the attach
        /// control does not stay disabled.
        /// </summary>
        private async Task HandleFileSelectedAsync(InputFileChangeEventArgs args)
        {
            if (args.FileCount == 0 || _isAttaching)
            {
                return;
            }

            var file = args.File;
            _isAttaching = true;
            try
            {
                await OnAttachFile.InvokeAsync(file);
            }
            finally
            {
                _isAttaching = false;
            }

            // Re-renders so the attach control switches back from its disabled "Sending
            // attachment…" state.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// When true, a label tied to the hidden file input is rendered; otherwise a disabled
        /// button is rendered in its place.
        /// </summary>
        private bool CanAttach => HasConversation && CanUploadFiles && !_isSending && !_isAttaching;
        /// <summary>
        /// Used only on the disabled button and checked in order, so an attach in progress takes
        /// precedence over a lack of upload support.
        /// </summary>
        private string AttachLabel => _isAttaching ? "Sending attachment…"
            : CanUploadFiles ? "Attach file"
            : "Attachments need a server connection";

        /// <summary>
        /// Whitespace-only text cannot be sent; SendAsync checks this as well, which also covers
        /// sends triggered from the keyboard.
        /// </summary>
        private bool CanSend => HasConversation && !_isSending && !string.IsNullOrWhiteSpace(MessageText);

        private string Placeholder
        {
            get
            {
                if (!HasConversation)
                {
                    return "No conversation selected";
                }

                // A null title falls back to "conversation". For example, a channel titled
                // "general" gives "Message #general", or "Message #general — queued until a route
                // is found" while disconnected.
                var subject = ConversationTitle ?? "conversation";
                var displayed = ConversationKind == ConversationKindValue.Channel ? $"#{subject}" : subject;
                return IsConnected ? $"Message {displayed}" : $"Message {displayed} — queued until a route is found";
            }
        }

        /// <summary>
        /// Example: 100 characters of content show the first 80 followed by "…". Empty content with
        /// an attachment shows "file", and empty content without one shows nothing.
        /// </summary>
        private string ReplyPreview
        {
            get
            {
                if (ReplyTarget is null)
                {
                    return string.Empty;
                }

                if (ReplyTarget.IsDeleted)
                {
                    return "Message deleted";
                }

                var text = ReplyTarget.Content ?? string.Empty;
                if (string.IsNullOrWhiteSpace(text))
                {
                    return ReplyTarget.Attachment is null ? string.Empty : "file";
                }

                return text.Length <= 80 ? text : $"{text[..80]}…";
            }
        }

        /// <summary>
        /// Set only by the render's element reference capture, so it is usable only from
        /// OnAfterRenderAsync onward; every JS call passes it.
        /// </summary>
        private ElementReference _textarea;
        /// <summary>
        /// Created on the first render and disposed in DisposeAsync after the script is unbound.
        /// </summary>
        private DotNetObjectReference<MessageInput>? _dotNetRef;
        private string MessageText { get; set; } = "";
        private bool _isSending;
        private bool _isAttaching;
        /// <summary>
        /// Position of the highlighted option in _mentionMatches; clamping and wrap-around keep it
        /// inside the list.
        /// </summary>
        private int _mentionIndex;
        /// <summary>
        /// The last open state sent to the script, so JS is called only when the state changes.
        /// </summary>
        private bool _mentionPopupOpen;

        /// <summary>
        /// Always replaced rather than edited; the popup is rendered exactly when this list is
        /// non-empty.
        /// </summary>
        private List<LorrirexUser> _mentionMatches = new();

        /// <summary>
        /// Builds the render tree by hand. The loop reuses sequence numbers 6–24 for each option,
        /// which is how Razor emits loops, so the diff can match options by position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "lorrirex-composer-wrap");

            if (_mentionMatches.Count > 0)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "lorrirex-mention-popup");
                builder.AddAttribute(4, "role", "listbox");
                builder.AddAttribute(5, "aria-label", "Mention someone");
                for (var i = 0; i < _mentionMatches.Count; i++)
                {
                    var user = _mentionMatches[i];
                    var isActive = i == _mentionIndex;
                    builder.OpenElement(6, "button");
                    builder.AddAttribute(7, "type", "button");
                    builder.AddAttribute(8, "class", "lorrirex-mention-option " + (isActive ? "is-active" : ""));
                    builder.AddAttribute(9, "role", "option");
                    builder.AddAttribute(10, "aria-selected", isActive);
                    // Preventing the default on mousedown stops the textarea from losing focus
                    // when an option is clicked.
                    builder.AddEventPreventDefaultAttribute(11, "onmousedown", true);
                    // Captures the user from this iteration, so each option inserts its own user.
                    builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InsertMentionAsync(user)));
                    builder.OpenComponent<UserAvatar>(13);
                    builder.AddComponentParameter(14, "UserId", user.Id);
                    builder.AddComponentParameter(15, "Name", user.DisplayName);
                    builder.AddComponentParameter(16, "Size", 24);
                    builder.CloseComponent();
                    builder.AddMarkupContent(17, "\r\n                    ");
                    builder.OpenElement(18, "span");
                    builder.AddAttribute(19, "class", "lorrirex-mention-name");
                    builder.AddContent(20, user.DisplayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(21, "\r\n                    ");
                    builder.OpenElement(22, "span");
                    builder.AddAttribute(23, "class", "lorrirex-mention-handle");
                    builder.AddContent(24, "@" + user.UserName);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (ReplyTarget is not null)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "lorrirex-reply-bar");
                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "lorrirex-reply-text");
                builder.AddContent(29, "Replying to ");
                builder.AddContent(30, ReplyTarget.AuthorName);
                builder.AddContent(31, ": ");
                builder.AddContent(32, ReplyPreview);
                builder.CloseElement();
                builder.AddMarkupContent(33, "\r\n            ");
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "type", "button");
                builder.AddAttribute(36, "class", "lorrirex-icon-btn sm");
                builder.AddAttribute(37, "aria-label", "Cancel reply");
                builder.AddAttribute(38, "title", "Cancel reply");
                builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelReply));
                builder.AddMarkupContent(40, CloseIcon);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "lorrirex-composer");
            // The file input is always present but hidden; the label's for attribute opens it, and
            // when CanAttach is false no label is rendered.
            builder.OpenComponent<InputFile>(43);
            builder.AddComponentParameter(44, "id", "lorrirex-file-input");
            builder.AddComponentParameter(45, "class", "lorrirex-file-hidden");
            builder.AddComponentParameter(46, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleFileSelectedAsync));
            builder.CloseComponent();

            if (CanAttach)
            {
                builder.AddMarkupContent(47, "<label class=\"lorrirex-icon-btn lorrirex-attach-btn\" for=\"lorrirex-file-input\" aria-label=\"Attach file\" title=\"Attach file\">" + PaperclipIcon + "</label>");
            }
            else
            {
                builder.OpenElement(48, "button");
                builder.AddAttribute(49, "type", "button");
                builder.AddAttribute(50, "class", "lorrirex-icon-btn");
                builder.AddAttribute(51, "disabled");
                builder.AddAttribute(52, "aria-label", AttachLabel);
                builder.AddAttribute(53, "title", AttachLabel);
                builder.AddMarkupContent(54, PaperclipIcon);
                builder.CloseElement();
            }

            builder.OpenElement(55, "textarea");
            builder.AddAttribute(56, "rows", "1");
            builder.AddAttribute(57, "placeholder", Placeholder);
            // The textarea is disabled while no conversation is selected, which matches the
            // placeholder shown in that state.
            builder.AddAttribute(58, "disabled", !HasConversation);
            // Set from MessageText on each render, so clearing after a send or inserting a mention
            // updates the box; oninput writes the typed text back.
            builder.AddAttribute(59, "value", MessageText);
            builder.AddAttribute(60, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInputAsync));
            builder.AddElementReferenceCapture(61, value => _textarea = value);
            builder.CloseElement();

            if (CanSend)
            {
                builder.OpenElement(62, "button");
                builder.AddAttribute(63, "type", "button");
                builder.AddAttribute(64, "class", "lorrirex-send");
                builder.AddAttribute(65, "aria-label", "Send message");
                builder.AddAttribute(66, "title", "Send");
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendAsync));
                builder.AddMarkupContent(68, SendIcon);
                builder.CloseElement();
            }
            else
            {
                // The disabled send control is a plain div with no handler, so clicking it does
                // nothing.
                builder.AddMarkupContent(69, "<div class=\"lorrirex-send is-disabled\" aria-hidden=\"true\">" + SendIcon + "</div>");
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Binding waits for the first render because _textarea is only captured then; later
        /// renders skip it.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                _dotNetRef = DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("lorrirexUi.bindMessageInput", _textarea, _dotNetRef);
            }
        }

        /// <summary>
        /// Submits the composer from the keyboard; does nothing when there is nothing to send.
        /// </summary>
        [JSInvokable]
        public Task SubmitFromKeyboard() => SendAsync();

        /// <summary>
        /// Arrow/Enter/Tab/Escape while the mention popup is open. Arrows move the highlight; Enter or Tab picks
        /// the highlighted user (a no-op with no matches); Escape closes the popup.
        /// </summary>
        [JSInvokable]
        public async Task OnMentionKey(string key)
        {
            // Keeps the modulus at least 1, so an empty list does not divide by zero. Example:
            // with 3 matches at index 0, ArrowUp gives (0 - 1 + 3) % 3 = 2.
            var count = Math.Max(1, _mentionMatches.Count);
            switch (key)
            {
                case "ArrowUp":
                    _mentionIndex = (_mentionIndex - 1 + count) % count;
                    break;
                case "ArrowDown":
                    _mentionIndex = (_mentionIndex + 1) % count;
                    break;
                case "Enter":
                case "Tab":
                    // With no matches, the index 0 is not below the count 0, so Enter or Tab does
                    // nothing.
                    if (_mentionIndex < _mentionMatches.Count)
                    {
                        await InsertMentionAsync(_mentionMatches[_mentionIndex]);
                    }
                    return;
                case "Escape":
                    await CloseMentionPopupAsync();
                    return;
            }
            // Re-renders to move the highlight; keys not listed in the switch also land here and
            // only re-render.
            await InvokeAsync(StateHasChanged);
        }

        private async Task HandleInputAsync(ChangeEventArgs args)
        {
            // A null input value is stored as an empty string, so MessageText is never null.
            MessageText = args.Value?.ToString() ?? "";
            await UpdateMentionPopupAsync();
            await OnTyping.InvokeAsync();
        }

        /// <summary>
        /// Recomputes the mention candidates from the text and asks JS to open or close the popup.
        /// The highlight is clamped to the (possibly shorter) new list.
        /// </summary>
        private async Task UpdateMentionPopupAsync()
        {
            var matches = new List<LorrirexUser>();
            // Matches are filtered only when the text ends in an in-progress mention; otherwise
            // the list stays empty and the popup closes.
            if (MessageMarkup.TrailingMention(MessageText) is var (prefix, _))
            {
                // A bare "@" lists every candidate that has a user name. Otherwise the prefix must
                // start the user name, the display name or a later word of it; for example "jo"
                // matches "Ann Jones" through " jo". Results are sorted by display name, at most
                // six.
                matches = MentionCandidates
                    .Where(user => !string.IsNullOrEmpty(user.UserName))
                    .Where(user => prefix.Length == 0
                        || user.UserName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                        || user.DisplayName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                        || user.DisplayName.Contains(" " + prefix, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(user => user.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .Take(6)
                    .ToList();
            }
            _mentionMatches = matches;
            // Example: index 4 with a new list of 2 becomes 1; an empty list gives 0.
            _mentionIndex = Math.Clamp(_mentionIndex, 0, Math.Max(0, matches.Count - 1));

            var shouldOpen = matches.Count > 0;
            if (shouldOpen != _mentionPopupOpen)
            {
                _mentionPopupOpen = shouldOpen;
                // Script failures or a lost connection are ignored, but _mentionPopupOpen has
                // already been updated, so later calls compare against the new state.
                try { await JS.InvokeVoidAsync("lorrirexUi.setMentionPopupOpen", _textarea, shouldOpen); }
                catch (Exception ex) when (ex is JSDisconnectedException or JSException) { }
            }
        }

        /// <summary>
        /// Replaces the in-progress <c>@prefix</c> with the picked <c>@userName </c>, leaves the caret after
        /// it for more typing, and closes the popup.
        /// </summary>
        private async Task InsertMentionAsync(LorrirexUser user)
        {
            // Everything from the mention's start position onward is replaced by "@userName " with
            // a trailing space, ready for more typing.
            if (MessageMarkup.TrailingMention(MessageText) is var (_, start))
            {
                MessageText = MessageText[..start] + "@" + user.UserName + " ";
            }

            // Closing the popup first clears the matches and re-renders before the caret is moved.
            await CloseMentionPopupAsync();
            try
            {
                await JS.InvokeVoidAsync("lorrirexUi.focusEnd", _textarea);
                // The replacement can be shorter than what the user typed — shrink the box back rather than
                // leaving it stuck at the old height.
                await JS.InvokeVoidAsync("lorrirexUi.resizeMessageInput", _textarea);
            }
            catch (Exception ex) when (ex is JSDisconnectedException or JSException) { }
        }

        /// <summary>
        /// Closes the popup — used on Escape, after a pick and after a send.
        /// </summary>
        private async Task CloseMentionPopupAsync()
        {
            // Resets both the list and the highlight; the re-render below then removes the popup
            // markup.
            _mentionMatches = new List<LorrirexUser>();
            _mentionIndex = 0;
            if (_mentionPopupOpen)
            {
                _mentionPopupOpen = false;
                try { await JS.InvokeVoidAsync("lorrirexUi.setMentionPopupOpen", _textarea, false); }
                catch (Exception ex) when (ex is JSDisconnectedException or JSException) { }
            }
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// The text is snapshotted and cleared and _isSending is set before the parent is awaited,
        /// so the box empties at once and CanSend blocks a second send meanwhile.
        /// </summary>
        private async Task SendAsync()
        {
            if (!CanSend)
            {
                return;
            }

            var text = MessageText;
            MessageText = "";
            _isSending = true;
            await InvokeAsync(StateHasChanged);

            try
            {
                await OnSendMessage.InvokeAsync(text);
            }
            catch
            {
                // The text is restored only if the user has not started typing something new while
                // the send was pending.
                if (string.IsNullOrEmpty(MessageText))
                {
                    MessageText = text;
                }

                // Rethrowing skips closing the popup and resizing; _isSending is still cleared by
                // the finally block.
                throw;
            }
            finally
            {
                _isSending = false;
            }

            await CloseMentionPopupAsync();
            // After a send there is no oninput for the cleared text, so shrink the box back to one row.
            await JS.InvokeVoidAsync("lorrirexUi.resizeMessageInput", _textarea);
        }

        /// <summary>
        /// Only JSDisconnectedException is caught here, the case where the circuit is already gone
        /// when the component is disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                await JS.InvokeVoidAsync("lorrirexUi.unbindMessageInput", _textarea);
            }
            catch (JSDisconnectedException) { }

            // Disposed after unbinding so the script stops using the reference before it is
            // released.
            _dotNetRef?.Dispose();
        }
    }
}
