/*
 * Renders one conversation's message list as day dividers holding clusters of consecutive bubbles
 * from the same sender. It also shows an empty-state card, an error banner, a typing line and a
 * "New messages" button. Parameter changes rebuild the read watermark and the pinned-ID set, and
 * each render regroups Messages through BuildDays and DayLabel. After each render, the component
 * drives scrolling through lorrirexUi JS functions: it sticks to the bottom, restores the offset
 * after older history loads, or jumps to a requested message. JS calls back into OnNearTop and
 * OnReachedBottom through one shared DotNetObjectReference, and DisposeAsync releases it.
 */
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Collections.Generic;

namespace Lorrirex.Client.Components.Shared;

/// <summary>
/// Messages must be ordered oldest first: the last element is treated as the newest, and day
/// dividers only merge adjacent messages with the same date.
/// </summary>
public class ChatMessageList : ComponentBase, IAsyncDisposable
{
    [Parameter]
    public IReadOnlyList<ChatMessageViewModel> Messages { get; set; } = Array.Empty<ChatMessageViewModel>();

    [Parameter] public string? ErrorMessage { get; set; }

    [Parameter]
    public string? CurrentUserId { get; set; }

    [Parameter]
    public string? TypingText { get; set; }

    [Parameter] public Conversation? Conversation { get; set; }
    [Parameter] public bool IsLoadingOlder { get; set; }
    [Parameter] public bool HistoryExhausted { get; set; }
    [Parameter] public EventCallback OnLoadOlder { get; set; }
    [Parameter] public EventCallback<ChatMessageViewModel> OnReply { get; set; }
    [Parameter] public EventCallback<string> OnDelete { get; set; }
    [Parameter] public EventCallback<MessageEditViewModel> OnEdit { get; set; }
    [Parameter] public EventCallback OnDismissError { get; set; }

    [Inject] private LorrirexChatService Chat { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Captured during render and passed to every lorrirexUi call as the scroll container, so JS
    /// interop only works after the first render.
    /// </summary>
    private ElementReference _scrollRegion;
    /// <summary>
    /// Captured only while the sentinel div is rendered, that is, when there are messages and
    /// history is not exhausted.
    /// </summary>
    private ElementReference _topSentinel;
    /// <summary>
    /// Created lazily and shared by trackScroll and observeTop, so JS holds one handle for both
    /// callbacks.
    /// </summary>
    private DotNetObjectReference<ChatMessageList>? _selfRef;
    private bool _observing;
    private bool _trackingScroll;
    /// <summary>
    /// Set by OnNearTop before a history load and cleared in OnAfterRenderAsync once the load has
    /// either added messages or ended with nothing added.
    /// </summary>
    private bool _pendingKeepOffset;
    /// <summary>
    /// Messages.Count captured just before a load; a later count above it means older messages
    /// arrived.
    /// </summary>
    private int _countBeforeLoad;
    private double _previousScrollHeight;
    /// <summary>
    /// The conversation ID and newest message ID seen by the previous OnAfterRenderAsync, compared
    /// with the current ones to detect switches and new arrivals.
    /// </summary>
    private string? _renderedConversationId;
    private string? _renderedNewestId;
    private bool _showNewMessagesPill;
    // The other member's read watermark — drives the Read receipt on the bubbles.
    private long? _readWatermark;
    private IReadOnlySet<string> _pinnedIds = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Passed to lorrirexUi.trackScroll; the value's meaning is decided on the JS side.
    /// </summary>
    private const int NearBottomThreshold = 100;

    // A gap longer than this starts a fresh cluster: its own avatar and a new author line.
    // Five minutes is the usual IM convention — short enough that "two minutes later" still
    // reads as one exchange, long enough that a real pause regains a header.
    private static readonly TimeSpan GroupGap = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Sequence numbers are fixed per source position, not per loop pass, because Blazor diffs by
    /// them; renumbering or reusing one would break incremental updates.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lorrirex-scroll-wrap");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "lorrirex-scroll");
        builder.AddAttribute(4, "style", "flex:1;min-height:0");
        builder.AddAttribute(5, "data-chat-scroll");
        builder.AddElementReferenceCapture(6, value => _scrollRegion = value);

        // The sentinel only exists when there is more history to fetch, which matches the
        // shouldObserve condition used for the top observer.
        if (Messages.Count > 0 && !HistoryExhausted)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "lorrirex-load-sentinel");
            builder.AddElementReferenceCapture(9, value => _topSentinel = value);
            builder.CloseElement();
        }

        if (IsLoadingOlder)
        {
            builder.AddMarkupContent(10, "<div class=\"lorrirex-load-older\"><span class=\"lorrirex-typing-dots\"><span></span><span></span><span></span></span></div>");
        }

        if (!string.IsNullOrWhiteSpace(ErrorMessage))
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "lorrirex-error-block");
            builder.AddAttribute(13, "role", "alert");

            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "style", "flex:1;min-width:0");
            builder.AddContent(16, ErrorMessage);
            builder.CloseElement();

            if (OnDismissError.HasDelegate)
            {
                builder.OpenElement(17, "button");
                builder.AddAttribute(18, "type", "button");
                builder.AddAttribute(19, "class", "lorrirex-error-dismiss");
                builder.AddAttribute(20, "title", "Dismiss");
                builder.AddAttribute(21, "aria-label", "Dismiss");
                builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDismissError));
                builder.AddMarkupContent(23, "<svg viewBox=\"0 0 24 24\" width=\"14\" height=\"14\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><path d=\"M18 6 6 18M6 6l12 12\"></path></svg>");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Empty state: with a conversation it shows a large avatar or glyph and a start line. With
        // no conversation it shows a prompt, but only when no error banner is already showing.
        // With no conversation and an error, only an empty div is left.
        if (Messages.Count == 0)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "lorrirex-empty");

            if (Conversation is { } conversation)
            {
                var title = Chat.DisplayTitle(conversation);

                // Direct conversations get a coloured initial derived from the display title, and
                // other kinds get a glyph chosen by kind.
                if (conversation.Kind == ConversationKind.Direct)
                {
                    builder.OpenElement(26, "div");
                    builder.AddAttribute(27, "class", "lorrirex-avatar");
                    builder.AddAttribute(28, "style", "width:74px;height:74px;font-size:31px;background:" + AvatarHelper.Color(title));
                    builder.AddContent(29, AvatarHelper.Initial(title));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(30, "div");
                    builder.AddAttribute(31, "class", "lorrirex-glyph");
                    builder.AddAttribute(32, "style", "width:74px;height:74px;font-size:34px;border-radius:22px");
                    builder.AddContent(33, AvatarHelper.Glyph(conversation.Kind));
                    builder.CloseElement();
                }

                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "lorrirex-empty-name");
                builder.AddContent(36, title);
                builder.CloseElement();
                builder.AddMarkupContent(37, "\r\n                ");

                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "lorrirex-empty-line");
                builder.AddContent(40, "This is the start of ");
                // Channels are shown with a leading '#', so a channel titled "general" reads "This
                // is the start of #general. Say hello.".
                builder.AddContent(41, conversation.Kind == ConversationKind.Channel ? "#" + title : title);
                builder.AddContent(42, ". Say hello.");
                builder.CloseElement();
            }
            else if (string.IsNullOrWhiteSpace(ErrorMessage))
            {
                builder.AddMarkupContent(43, "<div class=\"lorrirex-empty-line\">Select a conversation to start chatting.</div>");
            }

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "lorrirex-msgs");

            // BuildDays runs on every render, so grouping always reflects the current Messages
            // list and the current local date.
            foreach (var day in BuildDays())
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "lorrirex-day-divider");
                builder.AddMarkupContent(48, "<div class=\"lorrirex-line\"></div>");
                builder.OpenElement(49, "span");
                builder.AddContent(50, day.Label);
                builder.CloseElement();
                builder.AddMarkupContent(51, "<div class=\"lorrirex-line\"></div>");
                builder.CloseElement();

                foreach (var group in day.Groups)
                {
                    builder.OpenElement(52, "div");
                    builder.AddAttribute(53, "class", "lorrirex-msg-group");

                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "lorrirex-avatar-wrap");
                    builder.OpenComponent<UserAvatar>(56);
                    // The avatar and the author/time line come from the group's first message, so
                    // later bubbles in the cluster do not repeat them.
                    builder.AddComponentParameter(57, "UserId", group.SenderUserId);
                    builder.AddComponentParameter(58, "Name", group.AuthorName);
                    builder.AddComponentParameter(59, "Size", 40);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(60, "\r\n                        ");

                    builder.OpenElement(61, "div");
                    builder.AddAttribute(62, "class", "lorrirex-msg-body");

                    builder.OpenElement(63, "div");
                    builder.AddAttribute(64, "class", "lorrirex-msg-meta");
                    builder.OpenElement(65, "span");
                    builder.AddAttribute(66, "class", "lorrirex-msg-author");
                    builder.AddContent(67, group.AuthorName);
                    builder.CloseElement();
                    builder.AddMarkupContent(68, "\r\n                                ");
                    builder.OpenElement(69, "span");
                    builder.AddAttribute(70, "class", "lorrirex-msg-time");
                    builder.AddAttribute(71, "title", group.FullTime);
                    builder.AddContent(72, group.Time);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(73, "\r\n                            ");

                    builder.OpenElement(74, "div");
                    builder.AddAttribute(75, "class", "lorrirex-msg-blocks");

                    foreach (var message in group.Messages)
                    {
                        builder.OpenComponent<ChatMessage>(76);
                        builder.AddComponentParameter(77, "Message", message);
                        builder.AddComponentParameter(78, "CurrentUserId", CurrentUserId);
                        builder.AddComponentParameter(79, "ReadWatermark", _readWatermark);
                        // Pin state is looked up in the set rebuilt by OnParametersSet, with
                        // ordinal matching on MessageId.
                        builder.AddComponentParameter(80, "IsPinned", _pinnedIds.Contains(message.MessageId));
                        builder.AddComponentParameter(81, "OnReply", OnReply);
                        builder.AddComponentParameter(82, "OnDelete", OnDelete);
                        builder.AddComponentParameter(83, "OnEdit", OnEdit);
                        // Keying by MessageId lets Blazor keep each ChatMessage instance when
                        // older messages are inserted above it, instead of reusing components by
                        // position.
                        builder.SetKey(message.MessageId);
                        builder.CloseComponent();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(TypingText))
        {
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "lorrirex-typing");
            builder.OpenElement(86, "span");
            builder.AddContent(87, TypingText);
            builder.CloseElement();
            builder.AddMarkupContent(88, "\r\n            ");
            builder.AddMarkupContent(89, "<span class=\"lorrirex-typing-dots\"><span></span><span></span><span></span></span>");
            builder.CloseElement();
        }

        builder.CloseElement();

        // The pill sits outside the scroll region, after it closes, so it stays put while the list
        // scrolls.
        if (_showNewMessagesPill)
        {
            builder.OpenElement(90, "button");
            builder.AddAttribute(91, "type", "button");
            builder.AddAttribute(92, "class", "lorrirex-new-pill");
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScrollToNewestAsync));
            builder.AddMarkupContent(94, "\r\n        New messages\r\n        ");
            builder.AddMarkupContent(95, "<svg viewBox=\"0 0 24 24\" width=\"13\" height=\"13\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M12 5v14M19 12l-7 7-7-7\"></path></svg>");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs before every render that follows a parameter change, so the read watermark and pins
    /// follow the current Conversation; a null conversation yields an empty pin set.
    /// </summary>
    protected override void OnParametersSet()
    {
        _readWatermark = Chat.ReadWatermark(Conversation);
        _pinnedIds = Conversation is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(ConversationPins.Read(Conversation), StringComparer.Ordinal);
    }

    /// <summary>
    /// Time is the first message's own Timestamp string, and FullTime is its local time in the "f"
    /// format, used as the tooltip.
    /// </summary>
    private sealed record MessageGroup(
        string AuthorName,
        string? SenderUserId,
        string Time,
        string FullTime,
        List<ChatMessageViewModel> Messages);

    private sealed record DayGroup(string Label, List<MessageGroup> Groups);

    // Consecutive bubbles from the same sender, close together, share one avatar and a
    // single author/time line — the cluster reads as one utterance. A new speaker (or a
    // real pause) opens a new group instead.
    private List<DayGroup> BuildDays()
    {
        // Walks Messages once in order and appends to the current day and group, so the output
        // order matches the input order.
        var days = new List<DayGroup>();
        DayGroup? day = null;
        DateOnly? currentDate = null;

        MessageGroup? group = null;
        // Holds the local time of the previous message, not the group's start, so the gap check
        // compares neighbouring bubbles.
        var groupTime = DateTimeOffset.MinValue;

        foreach (var message in Messages)
        {
            // Day boundaries follow the local calendar; the protocol clock stays UTC.
            var local = message.CreatedAt.ToLocalTime();
            var date = DateOnly.FromDateTime(local.DateTime);

            // A new date closes the current group as well, so a cluster never crosses a day
            // divider even within five minutes, for example 23:58 then 00:01.
            if (day is null || currentDate != date)
            {
                currentDate = date;
                day = new DayGroup(DayLabel(date), new List<MessageGroup>());
                days.Add(day);
                group = null;
            }

            // Group by the bubble's own author; a bubble without one falls back to the
            // sender's name.
            var sameSender = group is not null && string.Equals(
                group.SenderUserId ?? group.AuthorName,
                message.SenderUserId ?? message.AuthorName,
                StringComparison.Ordinal);

            // Example: the same sender at 10:00, 10:04 and 10:08 forms one group, because each gap
            // is four minutes; a fourth message at 10:14 is six minutes after 10:08 and starts a
            // new group.
            if (group is not null && sameSender && local - groupTime <= GroupGap)
            {
                group.Messages.Add(message);
            }
            else
            {
                group = new MessageGroup(message.AuthorName, message.SenderUserId, message.Timestamp, local.ToString("f"), new List<ChatMessageViewModel> { message });
                day.Groups.Add(group);
            }

            // Updated for every message, including ones that open a new group, so the next gap is
            // measured from this bubble.
            groupTime = local;
        }

        return days;
    }

    /// <summary>
    /// Labels by distance from today's local date. A distance of 0 gives "Today", 1 gives
    /// "Yesterday", 2 to 6 gives a weekday name, and older dates give the day and month, with the
    /// year added only for another year. A future date has a negative distance and also gets a
    /// weekday name.
    /// </summary>
    private static string DayLabel(DateOnly date)
    {
        var today = DateOnly.FromDateTime(DateTime.Now);

        if (date == today)
        {
            return "Today";
        }

        if (date == today.AddDays(-1))
        {
            return "Yesterday";
        }

        var instant = date.ToDateTime(TimeOnly.MinValue);

        // A week back is a weekday name; older gets the full date (year only when it isn't this one).
        if (today.DayNumber - date.DayNumber < 7)
        {
            return instant.ToString("dddd");
        }

        return instant.ToString(date.Year == today.Year ? "dddd, d MMMM" : "d MMMM yyyy");
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Created on whichever of this method or UpdateTopObserverAsync runs first, and reused by
        // both.
        _selfRef ??= DotNetObjectReference.Create(this);

        if (!_trackingScroll)
        {
            // The flag is set before the await, so a render that runs during the call cannot
            // register scroll tracking a second time.
            _trackingScroll = true;
            await JS.InvokeVoidAsync("lorrirexUi.trackScroll", _scrollRegion, _selfRef, NearBottomThreshold);
        }

        var newest = Messages.Count > 0 ? Messages[^1] : null;
        // Both comparisons use the values stored by the previous render, and the current values
        // are stored right away, so each switch or new arrival is seen by exactly one render.
        var conversationChanged = !string.Equals(Conversation?.Id, _renderedConversationId, StringComparison.Ordinal);
        var newestChanged = !string.Equals(newest?.MessageId, _renderedNewestId, StringComparison.Ordinal);
        _renderedConversationId = Conversation?.Id;
        _renderedNewestId = newest?.MessageId;

        // While a history load is pending, bottom-sticking is skipped, so the prepended messages
        // do not yank the view.
        if (_pendingKeepOffset)
        {
            // Example: 50 messages and a scroll height of 4000 before loading; when the count
            // exceeds 50, keepScrollOffset gets 4000 and can shift by the added height. If the
            // load ends with no new messages, the flag is simply cleared.
            if (Messages.Count > _countBeforeLoad)
            {
                _pendingKeepOffset = false;
                await JS.InvokeVoidAsync("lorrirexUi.keepScrollOffset", _scrollRegion, _previousScrollHeight);
            }
            else if (!IsLoadingOlder)
            {
                _pendingKeepOffset = false;
            }
        }
        else if (!Chat.IsJumpingToMessage)
        {
            // Pin to the bottom when a conversation first opens or a new message arrived at
            // the end — but yield to a pending jump, or the scroll races the highlight.
            var forceToBottom = firstRender || conversationChanged || (newestChanged && newest is { IsMine: true });
            // The returned bool is treated as whether the view is at the bottom. Forcing happens
            // on the first render, on a conversation switch, or when the newest message is the
            // user's own.
            var stayedAtBottom = await JS.InvokeAsync<bool>("lorrirexUi.stickToBottom", _scrollRegion, forceToBottom);
            // The pill appears when the view is not at the bottom and a new newest message arrived
            // in the same conversation. Once shown, it stays until the view reaches the bottom or
            // the conversation changes.
            var reveal = !stayedAtBottom && !conversationChanged && (_showNewMessagesPill || (newestChanged && newest is not null));
            // StateHasChanged is only called when the pill's visibility actually changes, so the
            // extra render this causes does not repeat on the next pass.
            if (reveal != _showNewMessagesPill)
            {
                _showNewMessagesPill = reveal;
                StateHasChanged();
            }
        }

        // The target element is addressed as "msg-" plus the message ID; the jump runs after any
        // bottom-sticking in the same pass.
        if (Chat.ConsumePendingScrollTarget() is { } targetId)
        {
            await JS.InvokeVoidAsync("lorrirexUi.scrollToMessage", _scrollRegion, $"msg-{targetId}");
        }

        // Runs after every render, so observation starts or stops as soon as HistoryExhausted,
        // Messages or the OnLoadOlder handler changes.
        await UpdateTopObserverAsync();
    }

    /// <summary>
    /// Hides the pill first, then forces a scroll to the bottom. The returned bool is ignored, and
    /// the change is rendered after the click handler completes.
    /// </summary>
    private async Task ScrollToNewestAsync()
    {
        _showNewMessagesPill = false;
        await JS.InvokeAsync<bool>("lorrirexUi.stickToBottom", _scrollRegion, true);
    }

    /// <summary>
    /// Called from JS, possibly outside the renderer's context. It returns at once when the pill is
    /// already hidden and otherwise uses InvokeAsync to hide it and re-render on the right context.
    /// </summary>
    [JSInvokable]
    public Task OnReachedBottom()
    {
        if (!_showNewMessagesPill)
        {
            return Task.CompletedTask;
        }

        return InvokeAsync(() =>
        {
            _showNewMessagesPill = false;
            StateHasChanged();
        });
    }

    private async Task UpdateTopObserverAsync()
    {
        // Observing needs messages, more history, and a parent handler for OnLoadOlder. Without
        // any of these, the observer is removed so OnNearTop stops firing.
        var shouldObserve = Messages.Count > 0 && !HistoryExhausted && OnLoadOlder.HasDelegate;

        // The _observing flag makes each observeTop or unobserveTop call happen only on a change
        // of state, not on every render.
        if (shouldObserve && !_observing)
        {
            _selfRef ??= DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("lorrirexUi.observeTop", _topSentinel, _scrollRegion, _selfRef);
            _observing = true;
        }
        else if (!shouldObserve && _observing)
        {
            await JS.InvokeVoidAsync("lorrirexUi.unobserveTop", _scrollRegion);
            _observing = false;
        }
    }

    [JSInvokable]
    public async Task OnNearTop()
    {
        if (IsLoadingOlder || HistoryExhausted || _pendingKeepOffset || !OnLoadOlder.HasDelegate)
        {
            return;
        }

        // The scroll height is read before the parent loads, so OnAfterRenderAsync can keep the
        // same messages on screen once older ones are prepended.
        _previousScrollHeight = await JS.InvokeAsync<double>("lorrirexUi.getScrollHeight", _scrollRegion);
        _countBeforeLoad = Messages.Count;
        _pendingKeepOffset = true;
        await OnLoadOlder.InvokeAsync();
    }

    /// <summary>
    /// JS teardown only runs for the registrations that were made. The object reference is disposed
    /// after that teardown, even when one of the listed exceptions ends it early.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_observing)
            {
                await JS.InvokeVoidAsync("lorrirexUi.unobserveTop", _scrollRegion);
            }

            if (_trackingScroll)
            {
                await JS.InvokeVoidAsync("lorrirexUi.untrackScroll", _scrollRegion);
            }
        }
        catch (JSDisconnectedException)
        {
            // Page already unloaded — Blazor disposes components during shutdown.
        }
        catch (ObjectDisposedException)
        {
            // JS runtime already disposed (prerender, reload, or navigation away).
        }

        _selfRef?.Dispose();
        _selfRef = null;
    }
}
