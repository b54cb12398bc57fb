using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lorrirex.Client.Components.Admin;

/// <summary>
/// Reusable admin table that never fetches anything itself: it renders what the caller passes in
/// and reports search, sort, paging and row clicks back through callbacks, so the caller owns all
/// data and state.
/// </summary>
public class DataTable<TItem> : ComponentBase, IDisposable
{
    /// <summary>
    /// Holds the search back until the person stops typing, so every keystroke
    /// does not turn into a request.
    /// </summary>
    private static readonly TimeSpan TypingPause = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Debounces search.
    ///
    /// It is a field rather than a local so the next keystroke can cancel the delay
    /// that is still waiting, and so the one still pending when the page is left can
    /// be cancelled rather than finish against a component that no longer exists.
    /// </summary>
    private CancellationTokenSource? _searchDelay;
    private string _search = string.Empty;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "lorrirex-table-wrap");
            if (SearchPlaceholder != null || Toolbar != null)
            {
                __builder.OpenElement(2, "div");
                __builder.AddAttribute(3, "class", "lorrirex-table-toolbar");
                if (SearchPlaceholder != null)
                {
                    __builder.OpenElement(4, "label");
                    __builder.AddAttribute(5, "class", "lorrirex-field");
                    __builder.AddMarkupContent(6, "<svg viewBox=\"0 0 24 24\" width=\"15\" height=\"15\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><circle cx=\"11\" cy=\"11\" r=\"7\"></circle><path d=\"m21 21-4.3-4.3\"></path></svg>\r\n                    ");
                    __builder.OpenElement(7, "input");
                    __builder.AddAttribute(8, "placeholder", SearchPlaceholder);
                    __builder.AddAttribute(9, "value", _search);
                    __builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInput));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.AddContent(11, Toolbar);
                __builder.CloseElement();
            }
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "lorrirex-table-scroll");
            __builder.OpenElement(14, "table");
            __builder.AddAttribute(15, "class", "lorrirex-table");
            __builder.OpenElement(16, "thead");
            __builder.OpenElement(17, "tr");
            foreach (var column in Columns)
            {
                // A header is sortable only when the column has a sort key and the caller listens
                // for sorting, so a column with a key still stays inert without a sort handler.
                var sortable = column.SortKey is not null && OnSort.HasDelegate;
                var sorted = sortable && column.SortKey == SortKey;

                __builder.OpenElement(18, "th");
                // Both class parts can be null; concatenating nulls yields just a space or a
                // single class name rather than throwing.
                __builder.AddAttribute(19, "class", (sortable ? "is-sortable" : null) + " " + (sorted ? "is-sorted" : null));
                __builder.AddAttribute(20, "style", column.Width is null ? null : "width:" + column.Width);
                __builder.AddAttribute(21, "aria-sort", sorted ? SortDescending ? "descending" : "ascending" : null);
                // Every header gets a click handler, and SortByAsync ignores clicks on headers
                // that cannot sort.
                __builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortByAsync(column)));
                __builder.AddContent(23, column.Title);
                if (sorted)
                {
                    __builder.OpenElement(24, "span");
                    __builder.AddAttribute(25, "aria-hidden", "true");
                    __builder.AddContent(26, SortDescending ? " ↓" : " ↑");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(27, "\r\n            ");
            __builder.OpenElement(28, "tbody");
            // The states are checked in a fixed order: error, then loading, then empty, then rows.
            // An error therefore hides any rows already held, and a reload that still has rows
            // keeps showing them rather than the loading text.
            if (Error is not null)
            {
                __builder.OpenElement(29, "tr");
                __builder.OpenElement(30, "td");
                __builder.AddAttribute(31, "colspan", Columns.Count);
                __builder.AddAttribute(32, "class", "lorrirex-table-state is-error");
                __builder.AddContent(33, Error);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (Items is null || (Loading && Items.Count == 0))
            {
                __builder.OpenElement(34, "tr");
                __builder.OpenElement(35, "td");
                __builder.AddAttribute(36, "colspan", Columns.Count);
                __builder.AddAttribute(37, "class", "lorrirex-table-state");
                __builder.AddMarkupContent(38, "Loading…");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (Items.Count == 0)
            {
                __builder.OpenElement(39, "tr");
                __builder.OpenElement(40, "td");
                __builder.AddAttribute(41, "colspan", Columns.Count);
                __builder.AddAttribute(42, "class", "lorrirex-table-state");
                __builder.AddContent(43, EmptyText);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                foreach (var row in Items)
                {
                    __builder.OpenElement(44, "tr");
                    __builder.AddAttribute(45, "class", OnRowClick.HasDelegate ? "is-clickable" : null);
                    // The handler is attached even without a row-click listener; invoking an unset
                    // EventCallback does nothing, so the rows only look clickable through the
                    // is-clickable class.
                    __builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRowClick.InvokeAsync(row)));
                    foreach (var column in Columns)
                    {
                        __builder.OpenElement(47, "td");
                        __builder.AddContent(48, column.Cell(row));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // A total switches the table to numbered pages. Without one, only the "Show more"
            // button for append mode can appear.
            if (Total is { } total)
            {
                // Page count is rounded up and never drops below 1, so an empty result still shows
                // one page and the next button stays disabled. With 101 rows at 50 per page this
                // gives 3.
                var pages = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));

                __builder.OpenElement(49, "div");
                __builder.AddAttribute(50, "class", "lorrirex-pager");
                __builder.OpenElement(51, "span");
                __builder.AddContent(52, total == 0
                ? "None"
                : $"{(Page - 1) * PageSize + 1:N0}–{Math.Min(Page * PageSize, total):N0} of {total:N0}");
                if (Loading)
                {
                    __builder.AddMarkupContent(53, "<span> · loading…</span>");
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(54, "\r\n            ");
                __builder.OpenElement(55, "div");
                __builder.AddAttribute(56, "class", "lorrirex-pager-pages");
                __builder.OpenElement(57, "button");
                __builder.AddAttribute(58, "disabled", Page <= 1);
                __builder.AddAttribute(59, "aria-label", "Previous page");
                __builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(Page - 1)));
                __builder.AddMarkupContent(61, "‹");
                __builder.CloseElement();
                foreach (var number in PageNumbers(pages))
                {
                    // Zero is never a real page number, so PageNumbers uses it to mark a gap.
                    if (number == 0)
                    {
                        __builder.AddMarkupContent(62, "<span>…</span>");
                    }
                    else
                    {
                        // The loop value is copied into a local so each button's lambda keeps the
                        // page number it was drawn with.
                        var target = number;

                        __builder.OpenElement(63, "button");
                        __builder.AddAttribute(64, "class", target == Page ? "is-active" : null);
                        __builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(target)));
                        __builder.AddContent(66, target);
                        __builder.CloseElement();
                    }
                }
                __builder.OpenElement(67, "button");
                __builder.AddAttribute(68, "disabled", Page >= pages);
                __builder.AddAttribute(69, "aria-label", "Next page");
                __builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(Page + 1)));
                __builder.AddMarkupContent(71, "›");
                __builder.CloseElement();
                __builder.CloseElement();
                if (OnPageSize.HasDelegate)
                {
                    __builder.OpenElement(72, "select");
                    __builder.AddAttribute(73, "class", "lorrirex-input");
                    __builder.AddAttribute(74, "value", PageSize);
                    __builder.AddAttribute(75, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangePageSizeAsync));
                    __builder.AddAttribute(76, "aria-label", "Rows per page");
                    foreach (var size in PageSizes)
                    {
                        __builder.OpenElement(77, "option");
                        __builder.AddAttribute(78, "value", size);
                        __builder.AddContent(79, size);
                        __builder.AddContent(80, " per page");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else if (HasMore)
            {
                __builder.OpenElement(81, "div");
                __builder.AddAttribute(82, "class", "lorrirex-pager");
                __builder.AddAttribute(83, "style", "justify-content:center");
                __builder.OpenElement(84, "button");
                // The button is disabled while loading, so a double click cannot ask for the same
                // batch twice.
                __builder.AddAttribute(85, "disabled", Loading);
                __builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnLoadMore.InvokeAsync()));
                __builder.AddContent(87, Loading ? "Loading…" : "Show more");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
    }

    /// <summary>The columns, in the order they are shown.</summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<DataColumn<TItem>> Columns { get; set; } = Array.Empty<DataColumn<TItem>>();

    /// <summary>Rows to show. Null means still loading or not applicable.</summary>
    [Parameter]
    public IReadOnlyList<TItem>? Items { get; set; }

    /// <summary>True while a request is in flight.</summary>
    [Parameter]
    public bool Loading { get; set; }

    /// <summary>Error message to show instead of the rows.</summary>
    [Parameter]
    public string? Error { get; set; }

    /// <summary>Text shown when there are no rows.</summary>
    [Parameter]
    public string EmptyText { get; set; } = "Nothing here.";

    /// <summary>Placeholder for the search box. Null hides the search box.</summary>
    [Parameter]
    public string? SearchPlaceholder { get; set; }

    /// <summary>Fires (debounced) as the user types.</summary>
    [Parameter]
    public EventCallback<string> OnSearch { get; set; }

    /// <summary>Extra controls rendered next to the search box (filters, buttons).</summary>
    [Parameter]
    public RenderFragment? Toolbar { get; set; }

    /// <summary>The sort the list is currently showing.</summary>
    [Parameter]
    public string? SortKey { get; set; }

    /// <summary>True when <see cref="SortKey"/> runs high to low.</summary>
    [Parameter]
    public bool SortDescending { get; set; }

    /// <summary>Fires when a sortable header is clicked, with that column's key.</summary>
    [Parameter]
    public EventCallback<string> OnSort { get; set; }

    /// <summary>Makes rows clickable; the click fires this with the row.</summary>
    [Parameter]
    public EventCallback<TItem> OnRowClick { get; set; }

    /// <summary>
    /// Total matching rows. When present the table paginates; when null it's an
    /// append-style list and <see cref="HasMore"/> / <see cref="OnLoadMore"/> apply.
    /// </summary>
    [Parameter]
    public int? Total { get; set; }

    /// <summary>The page being shown, 1-based. Controlled by the caller.</summary>
    [Parameter]
    public int Page { get; set; } = 1;

    /// <summary>Rows per page.</summary>
    [Parameter]
    public int PageSize { get; set; } = 50;

    /// <summary>Page-size choices offered when <see cref="OnPageSize"/> is set.</summary>
    [Parameter]
    public IReadOnlyList<int> PageSizes { get; set; } = new[] { 25, 50, 100 };

    /// <summary>Fires with the page to load. The caller then sets <see cref="Items"/>.</summary>
    [Parameter]
    public EventCallback<int> OnPage { get; set; }

    /// <summary>Fires when the page size changes, so the caller can reset to page 1.</summary>
    [Parameter]
    public EventCallback<int> OnPageSize { get; set; }

    /// <summary>Used instead of pagination when <see cref="Total"/> is null.</summary>
    [Parameter]
    public bool HasMore { get; set; }

    /// <summary>Fires for the "Show more" button in append mode.</summary>
    [Parameter]
    public EventCallback OnLoadMore { get; set; }

    /// <summary>Cancels an in-flight debounce when the page is left.</summary>
    public void Dispose()
    {
        // A search still waiting is cancelled, so it does not call the caller back after the
        // component has gone.
        _searchDelay?.Cancel();
        _searchDelay?.Dispose();
    }

    /// <summary>
    /// Remembers the search box's value and holds the request back until they stop.
    ///
    /// Each keystroke cancels the one before it, so only the last survives - which is
    /// how the value that reaches the caller is the whole box, not its first letter.
    /// </summary>
    private async Task OnSearchInput(ChangeEventArgs args)
    {
        // Kept as the raw box value, so the bound input is not altered under the user's cursor.
        // Only the value sent to the caller is trimmed.
        _search = args.Value?.ToString() ?? string.Empty;

        // The previous delay is cancelled before it is disposed, so its pending Task.Delay ends
        // with cancellation and not with a disposed-token error.
        _searchDelay?.Cancel();
        _searchDelay?.Dispose();
        _searchDelay = new CancellationTokenSource();
        // The token is captured now, because _searchDelay may be replaced by a later keystroke
        // before the delay ends.
        var cancel = _searchDelay.Token;

        try
        {
            // Task.Delay raises TaskCanceledException when cancelled, which the catch below takes
            // as a normal outcome.
            await Task.Delay(TypingPause, cancel);
            await OnSearch.InvokeAsync(_search.Trim());
        }
        catch (TaskCanceledException)
        {
            // The next keystroke took over the request. That is the point.
        }
    }

    /// <summary>Sorts on a header that asked to be sortable, and carries no key where it didn't.</summary>
    private Task SortByAsync(DataColumn<TItem> column) =>
        column.SortKey is { } key && OnSort.HasDelegate
            ? OnSort.InvokeAsync(key)
            : Task.CompletedTask;

    /// <summary>
    /// Asks the caller for another page.
    ///
    /// It only *tells* the caller the new page; <see cref="Items"/> stays whatever it
    /// was until the caller has the rows, so movement and a fetch are deliberately not
    /// the same event.
    /// </summary>
    private Task GoToAsync(int page) => OnPage.InvokeAsync(page);

    /// <summary>
    /// A value that does not parse as a number is dropped silently and does not raise a page-size
    /// change.
    /// </summary>
    private Task ChangePageSizeAsync(ChangeEventArgs args) =>
        int.TryParse(args.Value?.ToString(), out var size)
            ? OnPageSize.InvokeAsync(size)
            : Task.CompletedTask;

    /// <summary>
    /// Page numbers worth a button, with the positions folded away marked 0
    /// so the markup can put an ellipsis there instead of a dead gap.
    /// </summary>
    private IEnumerable<int> PageNumbers(int pages)
    {
        // The first and last pages are always offered. The set removes duplicates when they fall
        // inside the window and keeps the numbers in order.
        var shown = new SortedSet<int> { 1, pages };
        // Window of up to two pages either side of the current one, clipped to the valid range. On
        // page 10 of 20 this gives 1, 0, 8–12, 0, 20.
        for (var p = Page - 2; p <= Page + 2; p++)
        {
            if (p >= 1 && p <= pages)
            {
                shown.Add(p);
            }
        }

        var previous = 0;
        foreach (var number in shown)
        {
            // A marker goes in only where whole pages are skipped, so 1 followed by 2 gets no
            // ellipsis.
            if (previous != 0 && number > previous + 1)
            {
                yield return 0;
            }

            yield return number;
            previous = number;
        }
    }
}
