/*
 * Renders the admin audit log: a header with a Refresh button and a DataTable whose columns are
 * built once at start, with a toolbar holding an action dropdown and two free-text filters.
 * Refresh and every filter change go through ReloadAsync, which clears the rows and cursor and
 * asks LoadAsync for a first page. The table's "load more" callback asks LoadAsync to append the
 * next page using the stored cursor. Overlapping loads share _items, _cursor, _loading and _error,
 * and the _generation counter lets only the newest load write any of them.
 */
using System.Net.Http;
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lorrirex.Client.Components.Admin;

/// <summary>
/// The audit log: the server's own action vocabulary – who did what, to whom.
/// Keyset-paged, newest first; filterable by action, acting user and target.
/// </summary>
public class AuditSection : ComponentBase
{
    /// <summary>
    /// The server's vocabulary, in a fixed order – seeding the filter keeps it VISIBLE which
    /// actions exist at all; a distinct fetch would only ever list the ones that already happened.
    /// </summary>
    private static readonly string[] Actions =
    [
        "login-succeeded", "login-failed", "account-locked",
        "register", "device-registered",
        "refresh-reuse-detected", "session-revoked",
        "password-changed", "role-changed",
        "admin-action", "admin-elevated",
        "admin-elevation-failed", "admin-denied",
        "user-blocked", "participant-removed",
        "conversation-deleted", "message-deleted",
        "file-uploaded", "file-download-denied",
        "file-infected",
        "signature-rejected", "signature-accepted-unsigned",
    ];

    /// <summary>
    /// The grid's columns, built once on initialization.
    /// </summary>
    private IReadOnlyList<DataColumn<LorrirexAdminAuditEntry>> _columns = [];

    // Each filter reloads from scratch, so a stale page never survives a filter change.

    private string _action = string.Empty;

    /// <summary>
    /// Trimmed user id from the "By user id" input; an empty string is passed to the query
    /// unchanged.
    /// </summary>
    private string _actor = string.Empty;

    /// <summary>
    /// Trimmed target text from the "Target" input, handled the same way as _actor.
    /// </summary>
    private string _target = string.Empty;

    /// <summary>
    /// Null until a page arrives; ReloadAsync sets it back to null so rows from the old filters are
    /// not shown under new ones.
    /// </summary>
    private List<LorrirexAdminAuditEntry>? _items;

    /// <summary>
    /// Next-page token from the last response; null means no further page, which turns HasMore off.
    /// </summary>
    private string? _cursor;

    /// <summary>
    /// Passed to the table and used to disable Refresh while a load is in flight.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Message of the newest failed load; a successful load clears it.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Bumped by every load; a response from an older load is dropped.
    /// </summary>
    private int _generation;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site so the renderer can match frames between
        // renders; they must stay unique and must not be renumbered at run time.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lorrirex-admin-head");

        builder.AddMarkupContent(
            2,
            "<div><h1>Audit log</h1>\r\n        <p>Sign-ins, account changes and admin actions, newest first.</p></div>\r\n    ");

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "lorrirex-btn lorrirex-btn-outline");
        // Disabling Refresh does not stop a filter change or "load more" from overlapping a load;
        // _generation handles that case.
        builder.AddAttribute(5, "disabled", _loading);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
        builder.AddContent(7, "Refresh");
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(8, "\r\n\r\n");

        builder.OpenComponent<DataTable<LorrirexAdminAuditEntry>>(9);
        builder.AddComponentParameter(10, "Columns", _columns);
        builder.AddComponentParameter(11, "Items", _items);
        builder.AddComponentParameter(12, "Loading", _loading);
        builder.AddComponentParameter(13, "Error", _error);
        builder.AddComponentParameter(14, "EmptyText", "Nothing recorded matches.");
        // True only while the server has returned a cursor, so "load more" disappears after the
        // last page.
        builder.AddComponentParameter(15, "HasMore", _cursor is not null);
        builder.AddComponentParameter(16, "OnLoadMore", EventCallback.Factory.Create(this, LoadMoreAsync));

        // The toolbar fragment reads the fields each time it renders, so the controls show the
        // filters as they stand after every reload.
        builder.AddAttribute(
            17,
            "Toolbar",
            (RenderFragment)(toolbar =>
            {
                toolbar.OpenElement(18, "select");
                toolbar.AddAttribute(19, "class", "lorrirex-input");
                toolbar.AddAttribute(20, "aria-label", "Action");
                toolbar.AddAttribute(21, "value", _action);
                toolbar.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FilterActionAsync));

                toolbar.OpenElement(23, "option");
                // This option's value attribute is given no text, so choosing "Every action" sets
                // _action back to an empty string.
                toolbar.AddAttribute(24, "value");
                toolbar.AddContent(25, "Every action");
                toolbar.CloseElement();

                // Each option reuses sequence numbers 26–28, as is usual for loops, and follows
                // the fixed order of Actions.
                foreach (var action in Actions)
                {
                    toolbar.OpenElement(26, "option");
                    toolbar.AddAttribute(27, "value", action);
                    toolbar.AddContent(28, action);
                    toolbar.CloseElement();
                }
                toolbar.CloseElement();

                toolbar.AddMarkupContent(
                    29,
                    "\r\n        ");

                toolbar.OpenElement(30, "label");
                toolbar.AddAttribute(31, "class", "lorrirex-field");
                toolbar.AddAttribute(32, "style", "flex:0 1 220px");

                toolbar.OpenElement(33, "input");
                toolbar.AddAttribute(34, "placeholder", "By user id");
                toolbar.AddAttribute(35, "value", _actor);
                // A DOM change event fires when the edit is committed (blur or Enter), not on each
                // keystroke, so one edit causes one reload.
                toolbar.AddAttribute(36, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FilterActorAsync));
                toolbar.AddAttribute(37, "aria-label", "By user id");
                toolbar.CloseElement();

                toolbar.CloseElement();

                toolbar.AddMarkupContent(
                    38,
                    "\r\n        ");

                toolbar.OpenElement(39, "label");
                toolbar.AddAttribute(40, "class", "lorrirex-field");
                toolbar.AddAttribute(41, "style", "flex:0 1 220px");

                toolbar.OpenElement(42, "input");
                toolbar.AddAttribute(43, "placeholder", "Target");
                toolbar.AddAttribute(44, "value", _target);
                toolbar.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FilterTargetAsync));
                toolbar.AddAttribute(46, "aria-label", "Target");
                toolbar.CloseElement();

                toolbar.CloseElement();
            }
            ));
        builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override Task OnInitializedAsync()
    {
        // Each column maps an entry to its own RenderFragment; the list is built once and passed
        // to the table on every render.
        _columns =
        [
            new DataColumn<LorrirexAdminAuditEntry>(
                "When",
                entry => (__builder) =>
                {
                    __builder.OpenElement(47, "span");
                    __builder.AddAttribute(48, "style", "white-space:nowrap");
                    // Local time without a year, for example "Mar 5, 14:07:09"; month names follow
                    // the current culture.
                    __builder.AddContent(49, entry.At.ToLocalTime().ToString("MMM d, HH:mm:ss"));
                    __builder.CloseElement();
                },
                Width: "140px"),
            new DataColumn<LorrirexAdminAuditEntry>(
                "Action",
                entry => (__builder) =>
                {
                    __builder.OpenElement(50, "span");
                    // A null class makes the renderer leave the attribute out, so only alarming
                    // actions get the danger tag.
                    __builder.AddAttribute(51, "class", IsAlarming(entry.Action) ? "lorrirex-tag danger" : null);
                    __builder.AddContent(52, entry.Action);
                    __builder.CloseElement();
                },
                Width: "190px"),
            new DataColumn<LorrirexAdminAuditEntry>(
                "By",
                entry => (__builder) =>
                {
                    __builder.OpenElement(53, "span");
                    // A null actor shows a dash; otherwise the id is turned into a display name
                    // through the chat service.
                    __builder.AddContent(54, entry.ActorUserId is null ? "—" : Chat.DisplayNameOf(entry.ActorUserId));
                    __builder.CloseElement();
                }),
            new DataColumn<LorrirexAdminAuditEntry>(
                "Target",
                entry => (__builder) =>
                {
                    __builder.OpenElement(55, "span");
                    __builder.AddAttribute(56, "class", "lorrirex-cell-sub");
                    __builder.AddAttribute(57, "style", "font-size:13px");
                    __builder.AddContent(58, entry.Target ?? "—");
                    __builder.CloseElement();
                }),
            new DataColumn<LorrirexAdminAuditEntry>(
                "Detail",
                entry => (__builder) =>
                {
                    __builder.OpenElement(59, "span");
                    __builder.AddAttribute(60, "class", "lorrirex-cell-sub");
                    __builder.AddAttribute(61, "style", "font-size:13px");
                    __builder.AddContent(62, entry.Detail ?? "");
                    __builder.CloseElement();
                }),
            new DataColumn<LorrirexAdminAuditEntry>(
                "From",
                entry => (__builder) =>
                {
                    __builder.OpenElement(63, "span");
                    __builder.AddAttribute(64, "class", "lorrirex-mono");
                    __builder.AddContent(65, entry.RemoteAddress ?? "");
                    __builder.CloseElement();
                },
                Width: "130px"),
        ];
        // Returning the load task lets the framework await it and render again once the first page
        // is in.
        return ReloadAsync();
    }

    /// <summary>
    /// A fresh first page under the current filters.
    /// </summary>
    private Task ReloadAsync()
    {
        // Clearing the cursor as well means that a "load more" racing with this reload cannot
        // append onto the new filters.
        _items = null;
        _cursor = null;
        return LoadAsync(append: false);
    }

    private Task LoadMoreAsync() => LoadAsync(append: true);

    private async Task LoadAsync(bool append)
    {
        // A worked case: a "load more" takes generation 2, then a reload takes 3. When 2 returns
        // it sees 2 ≠ 3 and drops its page, and only 3 writes the results.
        int generation = ++_generation;
        // The cursor is captured before the await, so a later reload that clears _cursor does not
        // alter this request; a first page always sends null.
        string? cursor = append ? _cursor : null;
        _loading = true;

        try
        {
            // The filters are read when the call is made; each page asks for at most 100 entries.
            LorrirexAdminAuditPage page = await Admin.CallAsync(api =>
                api.QueryAdminAuditAsync(_action, _actor, _target, cursor, 100));
            if (generation != _generation)
            {
                // This early return still passes through the finally block, which leaves _loading
                // alone for a stale generation.
                return;
            }

            // Appending builds a new list, so 100 rows plus a page of 100 gives 200. If _items was
            // reset to null, the new page stands alone.
            _items = append && _items is not null
                ? [.. _items, .. page.Items]
                : [.. page.Items];
            // A null NextCursor ends paging.
            _cursor = page.NextCursor;
            _error = null;
        }
        catch (HttpRequestException ex)
        {
            // Only the current load reports its failure; an error from a superseded request would
            // otherwise cover a newer, possibly successful result, so it is dropped.
            if (generation == _generation)
            {
                // Only HttpRequestException is caught here; any other exception leaves LoadAsync.
                _error = ex.Message;
            }
        }
        finally
        {
            // Only the newest load clears the flag, so an older load that finishes first cannot
            // hide the spinner while a newer one is still running.
            if (generation == _generation)
            {
                _loading = false;
            }
        }
    }

    private Task FilterActionAsync(ChangeEventArgs args)
    {
        // No trim is needed, since the values come from the fixed Actions list or the empty
        // option.
        _action = args.Value?.ToString() ?? string.Empty;
        return ReloadAsync();
    }

    private Task FilterActorAsync(ChangeEventArgs args)
    {
        // Trimming makes whitespace-only input the same as an empty filter.
        _actor = args.Value?.ToString()?.Trim() ?? string.Empty;
        return ReloadAsync();
    }

    private Task FilterTargetAsync(ChangeEventArgs args)
    {
        _target = args.Value?.ToString()?.Trim() ?? string.Empty;
        return ReloadAsync();
    }

    /// <summary>
    /// The actions an operator triages first: the red ("Danger") alarm set, rendered as a tag.
    /// </summary>
    private static bool IsAlarming(string action) =>
        action is "refresh-reuse-detected"
            or "file-infected"
            or "signature-rejected"
            or "admin-denied"
            or "admin-elevation-failed"
            or "account-locked";

    /// <summary>
    /// Supplies display names for the "By" column.
    /// </summary>
    [Inject]
    private LorrirexChatService Chat { get; set; } = null!;

    /// <summary>
    /// Every audit query goes through Admin.CallAsync.
    /// </summary>
    [Inject]
    private AdminApi Admin { get; set; } = null!;
}
