/*
 * Shows a search panel whose query, scope and results live in this component's fields. Typing
 * stores the query and starts a 300 ms delay, and only the last delay that is not cancelled runs
 * the search. Enter cancels any pending delay and searches at once, and switching scope searches
 * again straight away. RunSearchAsync captures the query and scope, asks the chat service, and
 * keeps the answer only if neither has changed by the time it arrives. BuildRenderTree picks one
 * status message or the hit list, and clicking a hit jumps to that message and closes the panel.
 */
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Lorrirex.Client.Components.Shared;

/// <summary>The search panel over a conversation. Typing searches a beat after the last
/// keystroke; Enter searches immediately. Scope toggles between the open conversation and
/// everything you can reach.</summary>
public class MessageSearch : ComponentBase, IDisposable
{
    [Inject] private LorrirexChatService Chat { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Parameter] public Conversation? Conversation { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Filled by the element reference capture during render, and used by OnAfterRenderAsync to
    /// focus the box on first render.
    /// </summary>
    private ElementReference _input;
    private string _query = string.Empty;
    private bool _everywhere;
    private IReadOnlyList<MessageSearchHit> _results = Array.Empty<MessageSearchHit>();
    private bool _isSearching;
    /// <summary>
    /// Separates "not searched yet" from "searched and found nothing", so the no-match message
    /// appears only for a query that actually ran.
    /// </summary>
    private bool _searched;
    /// <summary>
    /// Token source for the newest pending delay; each keystroke, Enter press or Dispose cancels
    /// it, so an older delay never goes on to search.
    /// </summary>
    private CancellationTokenSource? _debounce;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lorrirex-search-panel");
        builder.AddAttribute(2, "role", "search");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "lorrirex-search-bar");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "lorrirex-field");
        builder.AddAttribute(7, "style", "flex:1;min-width:180px");
        builder.AddMarkupContent(8, "<svg viewBox=\"0 0 24 24\" width=\"16\" height=\"16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.9\" stroke-linecap=\"round\"><circle cx=\"11\" cy=\"11\" r=\"7\"></circle><path d=\"m21 21-4.3-4.3\"></path></svg>");
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "placeholder", "Search messages");
        builder.AddAttribute(11, "value", _query);
        builder.AddAttribute(12, "aria-label", "Search messages");
        builder.AddAttribute(13, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputAsync));
        builder.AddAttribute(14, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        builder.AddElementReferenceCapture(15, element => _input = element);
        builder.CloseElement();
        builder.CloseElement();

        // The scope toggle only appears with an open conversation; without one, Conversation?.Id
        // is null, so every search covers everything whatever _everywhere holds.
        if (Conversation is not null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "lorrirex-seg lorrirex-search-scope");

            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "class", _everywhere ? "" : "is-active");
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetScopeAsync(false)));
            builder.AddContent(22, "This conversation");
            builder.CloseElement();

            builder.AddMarkupContent(23, " ");

            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "class", _everywhere ? "is-active" : "");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetScopeAsync(true)));
            builder.AddContent(28, "Everywhere");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "class", "lorrirex-icon-btn sm");
        builder.AddAttribute(32, "title", "Close search");
        builder.AddAttribute(33, "aria-label", "Close search");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddMarkupContent(35, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.9\" stroke-linecap=\"round\"><path d=\"M18 6 6 18M6 6l12 12\"></path></svg>");
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "lorrirex-search-results");
        // Checked in order: connection, then a trimmed query of at least two characters, then
        // "Searching…" only while there are no results yet (earlier hits stay visible during a
        // re-search), then the no-match message, otherwise the list.
        if (!Chat.IsServerConnected)
            builder.AddMarkupContent(38, "<div class=\"lorrirex-search-empty\">Search needs a connection to the server.</div>");
        else if (_query.Trim().Length < 2)
            builder.AddMarkupContent(39, "<div class=\"lorrirex-search-empty\">Type at least two characters to search.</div>");
        else if (_isSearching && _results.Count == 0)
            builder.AddMarkupContent(40, "<div class=\"lorrirex-search-empty\">Searching…</div>");
        else if (_results.Count == 0 && _searched)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "lorrirex-search-empty");
            builder.AddContent(43, "No messages match “");
            builder.AddContent(44, _query.Trim());
            builder.AddContent(45, "”.");
            builder.CloseElement();
        }
        else
        {
            foreach (var hit in _results)
            {
                builder.OpenElement(46, "button");
                builder.AddAttribute(47, "type", "button");
                builder.AddAttribute(48, "class", "lorrirex-search-hit");
                // Each iteration's lambda captures its own hit, so each button jumps to the
                // message it shows.
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => JumpAsync(hit)));

                builder.OpenComponent<UserAvatar>(50);
                builder.AddComponentParameter(51, "UserId", hit.AuthorUserId);
                builder.AddComponentParameter(52, "Name", hit.AuthorName);
                builder.AddComponentParameter(53, "Size", 30);
                builder.CloseComponent();

                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "style", "flex:1;min-width:0");

                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "lorrirex-search-hit-meta");
                builder.OpenElement(58, "span");
                builder.AddAttribute(59, "class", "lorrirex-search-hit-author");
                builder.AddContent(60, hit.AuthorName);
                builder.CloseElement();
                builder.AddMarkupContent(61, " <span>·</span> ");
                builder.OpenElement(62, "span");
                builder.AddContent(63, hit.ConversationTitle);
                builder.CloseElement();
                builder.AddMarkupContent(64, " <span>·</span> ");
                builder.OpenElement(65, "span");
                // Local time with day, short month and 24-hour time, for example "5 Mar 14:07".
                builder.AddContent(66, hit.CreatedAt.ToLocalTime().ToString("d MMM HH:mm"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "lorrirex-search-hit-text");
                // Highlight returns a MarkupString, so its mark tags render as HTML instead of
                // showing as text.
                builder.AddContent(69, Highlight(hit.Text));
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus is best-effort: a disconnected circuit or a failing script is swallowed so the
        // first render still completes.
        if (firstRender)
            try { await JS.InvokeVoidAsync("lorrirexUi.focusEnd", _input); }
            catch (Exception ex) when (ex is JSDisconnectedException or JSException) { }
    }

    private async Task OnInputAsync(ChangeEventArgs args)
    {
        _query = args.Value?.ToString() ?? string.Empty;
        // Cleared on every keystroke so the old no-match message doesn't stay up for text that
        // hasn't been searched yet.
        _searched = false;
        await DebouncedSearchAsync();
    }

    private async Task OnKeyDownAsync(KeyboardEventArgs args)
    {
        if (args.Key == "Escape")
            await OnClose.InvokeAsync();
        else if (args.Key == "Enter")
        {
            // Cancelling the pending delay makes the debounced call return without searching, so
            // Enter causes only this one search.
            _debounce?.Cancel();
            await RunSearchAsync();
        }
    }

    private async Task SetScopeAsync(bool everywhere)
    {
        // Clicking the scope that is already active does nothing and sends no request.
        if (_everywhere == everywhere) return;
        _everywhere = everywhere;
        await RunSearchAsync();
    }

    /// <summary>One search per typing pause.</summary>
    private async Task DebouncedSearchAsync()
    {
        _debounce?.Cancel();
        // The local copy keeps this call awaiting its own token even after a later keystroke
        // replaces _debounce.
        var debounce = _debounce = new CancellationTokenSource();
        // A cancelled delay throws TaskCanceledException, which means a newer keystroke, Enter or
        // Dispose took over, so this call stops.
        try { await Task.Delay(300, debounce.Token); }
        catch (TaskCanceledException) { return; }
        await RunSearchAsync();
    }

    private async Task RunSearchAsync()
    {
        // Under two trimmed characters the results are cleared without asking the server, matching
        // the render's hint.
        if (_query.Trim().Length < 2)
        {
            _results = Array.Empty<MessageSearchHit>();
            _searched = false;
            return;
        }

        _isSearching = true;
        try
        {
            // An answer for a query or scope that has changed in the meantime is dropped.
            var query = _query;
            var everywhere = _everywhere;
            // A null conversation id asks the service to search everywhere; otherwise the search
            // is limited to the open conversation.
            var hits = await Chat.SearchMessagesAsync(query, everywhere ? null : Conversation?.Id);
            // Example: "ab" is sent, the user types "abc" before the reply arrives, and "ab" !=
            // "abc", so the stale hits are dropped.
            if (query == _query && everywhere == _everywhere)
            {
                _results = hits;
                _searched = true;
            }
        }
        finally
        {
            _isSearching = false;
            // Runs even if the search throws, so the spinner state clears; InvokeAsync runs the
            // re-render on the component's dispatcher.
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task JumpAsync(MessageSearchHit hit)
    {
        await Chat.JumpToMessageAsync(hit.ConversationId, hit.MessageId, hit.Sequence);
        // Closes the panel only after the jump call finishes.
        await OnClose.InvokeAsync();
    }

    /// <summary>Wraps the matched term in &lt;mark&gt;. When the match sits deep inside a long
    /// text, the snippet is cut to a window around it first. Everything is HTML-encoded before
    /// markup is added, so message text never reaches the DOM raw.</summary>
    private MarkupString Highlight(string text)
    {
        var term = _query.Trim();

        var source = text;
        // Example: 500 characters with the match at 300 gives start 220, so characters 220–439 are
        // shown with "…" on both ends; with no match the start is 0 and only a trailing "…" is
        // added.
        if (source.Length > 220)
        {
            var at = source.IndexOf(term, StringComparison.OrdinalIgnoreCase);
            var start = Math.Max(0, (at < 0 ? 0 : at) - 80);
            source = (start > 0 ? "…" : string.Empty) + source.Substring(start, Math.Min(220, source.Length - start))
                + (start + 220 < text.Length ? "…" : string.Empty);
        }

        // With an empty term IndexOf would match at every position and never advance, so the text
        // is only encoded.
        if (term.Length == 0)
            return new MarkupString(System.Net.WebUtility.HtmlEncode(source));

        var sb = new System.Text.StringBuilder();
        var i = 0;
        // Each slice is encoded on its own, the marked text comes from source so its casing is
        // kept, and i moves past each match, so matches never overlap.
        while (i < source.Length)
        {
            var hit = source.IndexOf(term, i, StringComparison.OrdinalIgnoreCase);
            if (hit < 0) { sb.Append(System.Net.WebUtility.HtmlEncode(source[i..])); break; }
            sb.Append(System.Net.WebUtility.HtmlEncode(source[i..hit]));
            sb.Append("<mark>").Append(System.Net.WebUtility.HtmlEncode(source.Substring(hit, term.Length))).Append("</mark>");
            i = hit + term.Length;
        }
        return new MarkupString(sb.ToString());
    }

    public void Dispose()
    {
        // Stops a pending delayed search from running after the component is removed.
        _debounce?.Cancel();
        _debounce?.Dispose();
    }
}
