/*
 * Lists server accounts in a paged, searchable, sortable table and opens a side drawer with one
 * account's sessions, devices, recent activity and admin actions. Every change to search, filter,
 * sort or paging updates the query fields and calls LoadAsync, which fetches a page through
 * AdminApi. A generation counter lets only the latest load change the page, error and loading
 * state. Clicking a row loads the account's detail into _open, and the drawer renders only while
 * _open is set. Drawer actions go through ActAsync, which blocks overlapping actions, shows the
 * outcome, then reloads both the drawer and the table.
 */
using System.Net.Http;
using Lorrirex.Client.Components.Shared;
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lorrirex.Client.Components.Admin;

public class PeopleSection : ComponentBase
{
    /// <summary>
    /// Built once in OnInitializedAsync; empty until then, so the first render gets no columns.
    /// </summary>
    private IReadOnlyList<DataColumn<LorrirexAdminUser>> _columns = [];
    /// <summary>
    /// Last page that finished loading for the current generation; it stays in place while a newer
    /// load runs or after a load fails.
    /// </summary>
    private LorrirexAdminUserPage? _page;
    private bool _loading;
    private string? _error;
    private string _search = string.Empty;
    private UserStatus? _status;
    private LorrirexRole? _role;
    private bool _sortByCreated;
    private bool _descending;
    /// <summary>
    /// Bumped by each LoadAsync call, so a load can tell whether a newer one has started since it
    /// began.
    /// </summary>
    private int _generation;
    /// <summary>
    /// One-based page index, reset to 1 whenever the search, a filter, the sort or the page size
    /// changes.
    /// </summary>
    private int _pageNumber = 1;
    private int _pageSize = 50;
    /// <summary>
    /// Detail of the account shown in the drawer; null means the drawer is closed.
    /// </summary>
    private LorrirexAdminUserDetail? _open;
    /// <summary>
    /// True while a drawer action is running; it disables the action buttons and makes ActAsync
    /// ignore further requests.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Whether the password input row is visible; toggled by the Reset password button and cleared
    /// when another account is opened.
    /// </summary>
    private bool _resetting;
    private string _newPassword = string.Empty;
    private string? _message;
    /// <summary>
    /// Picks the colour of _message: danger for failures, muted text for successes.
    /// </summary>
    private bool _messageIsError;

    [Inject]
    private LorrirexChatService Chat { get; set; } = null!;

    [Inject]
    private AdminApi Admin { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed per call site rather than counted at run time, so Blazor's
    /// diffing can match each element between renders; loop bodies reuse the same numbers on every
    /// pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"lorrirex-admin-head\"><div><h1>People</h1>\r\n        <p>Every account on the server, whatever its status.</p></div></div>\r\n\r\n");
        builder.OpenComponent<DataTable<LorrirexAdminUser>>(1);
        builder.AddComponentParameter(2, "Columns", _columns);
        builder.AddComponentParameter(3, "Items", _page?.Items);
        builder.AddComponentParameter(4, "Loading", _loading);
        builder.AddComponentParameter(5, "Error", _error);
        // The "nothing yet" text is used only when there is no search text, status filter or role
        // filter; any one of them active means the empty page is the result of filtering.
        builder.AddComponentParameter(6, "EmptyText",
            string.IsNullOrEmpty(_search) && _status is null && _role is null ? "No accounts yet." : "No one matches.");
        builder.AddComponentParameter(7, "SearchPlaceholder", "Search by name or username");
        builder.AddComponentParameter(8, "OnSearch", EventCallback.Factory.Create<string>(this, SearchAsync));
        // These key strings must match the sort keys given to the Person and Joined columns and
        // the "created" test in SortAsync.
        builder.AddComponentParameter(9, "SortKey", _sortByCreated ? "created" : "name");
        builder.AddComponentParameter(10, "SortDescending", _descending);
        builder.AddComponentParameter(11, "OnSort", EventCallback.Factory.Create<string>(this, SortAsync));
        builder.AddComponentParameter(12, "OnRowClick", EventCallback.Factory.Create<LorrirexAdminUser>(this, OpenAsync));
        builder.AddComponentParameter(13, "Page", _pageNumber);
        builder.AddComponentParameter(14, "PageSize", _pageSize);
        builder.AddComponentParameter(15, "Total", _page?.Total);
        builder.AddComponentParameter(16, "OnPage", EventCallback.Factory.Create<int>(this, GoToPageAsync));
        builder.AddComponentParameter(17, "OnPageSize", EventCallback.Factory.Create<int>(this, ChangePageSizeAsync));
        // The toolbar holds the status and role filters; each select shows the current filter,
        // with the empty value standing for no filter.
        builder.AddAttribute(18, "Toolbar", (RenderFragment)(toolbar =>
        {
            toolbar.OpenElement(19, "select");
            toolbar.AddAttribute(20, "class", "lorrirex-input");
            toolbar.AddAttribute(21, "aria-label", "Status");
            // An empty value selects the "Any status" option, whose value is empty too.
            toolbar.AddAttribute(22, "value", _status?.ToString() ?? "");
            toolbar.AddAttribute(23, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FilterStatusAsync));
            toolbar.OpenElement(24, "option");
            toolbar.AddAttribute(25, "value");
            toolbar.AddContent(26, "Any status");
            toolbar.CloseElement();
            // One option per UserStatus value, using the enum name as both value and label, so
            // FilterStatusAsync can parse it back.
            foreach (var status in Enum.GetValues<UserStatus>())
            {
                toolbar.OpenElement(27, "option");
                toolbar.AddAttribute(28, "value", status);
                toolbar.AddContent(29, status);
                toolbar.CloseElement();
            }
            toolbar.CloseElement();
            toolbar.AddMarkupContent(30, "\r\n        ");
            toolbar.OpenElement(31, "select");
            toolbar.AddAttribute(32, "class", "lorrirex-input");
            toolbar.AddAttribute(33, "aria-label", "Role");
            toolbar.AddAttribute(34, "value", _role?.ToString() ?? "");
            toolbar.AddAttribute(35, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FilterRoleAsync));
            toolbar.OpenElement(36, "option");
            toolbar.AddAttribute(37, "value");
            toolbar.AddContent(38, "Any role");
            toolbar.CloseElement();
            toolbar.AddMarkupContent(39, "\r\n            ");
            toolbar.OpenElement(40, "option");
            toolbar.AddAttribute(41, "value", LorrirexRole.Admin);
            toolbar.AddContent(42, "Admins");
            toolbar.CloseElement();
            toolbar.AddMarkupContent(43, "\r\n            ");
            toolbar.OpenElement(44, "option");
            toolbar.AddAttribute(45, "value", LorrirexRole.Member);
            toolbar.AddContent(46, "Members");
            toolbar.CloseElement();
            toolbar.CloseElement();
        }));
        builder.CloseComponent();

        // The drawer renders only while an account detail is loaded.
        if (_open != null)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "lorrirex-drawer-scrim");
            // Clicking the dimmed backdrop closes the drawer.
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.OpenElement(50, "aside");
            builder.AddAttribute(51, "class", "lorrirex-drawer");
            builder.AddAttribute(52, "role", "dialog");
            builder.AddAttribute(53, "aria-modal", "true");
            builder.AddAttribute(54, "aria-label", _open.Account.User.DisplayName);
            // Stops clicks inside the drawer from reaching the backdrop's close handler.
            builder.AddEventStopPropagationAttribute(55, "onclick", true);

            var account = _open.Account;
            var user = account.User;
            // If no current user is known, the comparison is against null, so the account is
            // treated as someone else's.
            var isSelf = user.Id == Chat.CurrentUser?.Id;
            // Actions are offered only for other people's accounts that are not configured admins;
            // this also hides the per-session Sign out buttons further down.
            var canManage = !isSelf && !account.IsConfiguredAdmin;

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "style", "display:flex;align-items:center;gap:12px");
            builder.OpenComponent<UserAvatar>(58);
            builder.AddComponentParameter(59, nameof(UserAvatar.UserId), user.Id);
            builder.AddComponentParameter(60, nameof(UserAvatar.Name), user.DisplayName);
            builder.AddComponentParameter(61, nameof(UserAvatar.Size), 44);
            builder.CloseComponent();
            builder.AddMarkupContent(62, "\r\n                ");
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "style", "flex:1;min-width:0");
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "lorrirex-cell-name");
            builder.AddAttribute(67, "style", "font-size:17px");
            builder.AddContent(68, user.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(69, "\r\n                    ");
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "lorrirex-cell-sub");
            // Falls back to the user id when there is no user name.
            builder.AddContent(72, "@" + (user.UserName ?? user.Id));
            builder.AddContent(73, string.IsNullOrEmpty(user.Email) ? "" : " · " + user.Email);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(74, "\r\n                ");
            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "class", "lorrirex-icon-btn");
            builder.AddAttribute(77, "aria-label", "Close");
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddMarkupContent(79, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><path d=\"M18 6 6 18M6 6l12 12\"></path></svg>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(80, "\r\n\r\n            ");

            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "style", "display:flex;flex-wrap:wrap;gap:6px;margin-top:12px");
            builder.AddContent(83, StatusTag(user.Status));
            // The configured-admin tag takes precedence, so such an account never also shows the
            // plain Admin tag.
            if (account.IsConfiguredAdmin)
            {
                builder.AddMarkupContent(84, "<span class=\"lorrirex-tag\">Configured admin</span>");
            }
            else if (user.Role == LorrirexRole.Admin)
            {
                builder.AddMarkupContent(85, "<span class=\"lorrirex-tag\">Admin</span>");
            }
            if (account.IsOnline)
            {
                builder.AddMarkupContent(86, "<span class=\"lorrirex-tag\" style=\"background:oklch(0.76 0.15 155 / 0.14);color:var(--online)\">Online</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(87, "\r\n            ");
            builder.OpenElement(88, "p");
            builder.AddAttribute(89, "class", "lorrirex-admin-note");
            builder.AddAttribute(90, "style", "margin:10px 0 0");
            builder.AddContent(91, "Joined ");
            builder.AddContent(92, Date(user.CreatedAt));
            // Last seen is shown only when a time is recorded and the user is not currently
            // online.
            builder.AddContent(93, user.LastSeenAt is { } lastSeen && !account.IsOnline ? " · last seen " + Date(lastSeen) : "");
            builder.CloseElement();
            builder.AddMarkupContent(94, "\r\n\r\n            ");

            builder.AddMarkupContent(95, "<h2>Actions</h2>");
            // When management is blocked, the note explains which of the two reasons applies.
            if (!canManage)
            {
                builder.OpenElement(96, "p");
                builder.AddAttribute(97, "class", "lorrirex-admin-note");
                builder.AddAttribute(98, "style", "margin:0");
                builder.AddContent(99, isSelf
                    ? "This is your account; manage it from your profile."
                    : "This admin is set in the server configuration (Lorrirex:AdminUserNames) and is managed there.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "class", "lorrirex-drawer-actions");
                builder.OpenElement(102, "button");
                builder.AddAttribute(103, "class", "lorrirex-btn lorrirex-btn-outline");
                builder.AddAttribute(104, "disabled", _busy);
                builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRoleAsync));
                // The label names the opposite of the current role, which is what ToggleRoleAsync
                // will set.
                builder.AddContent(106, user.Role == LorrirexRole.Admin ? "Remove admin" : "Make admin");
                builder.CloseElement();
                builder.AddMarkupContent(107, "\r\n                    ");
                builder.OpenElement(108, "button");
                builder.AddAttribute(109, "class", "lorrirex-btn lorrirex-btn-outline");
                builder.AddAttribute(110, "disabled", _busy);
                builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleStatusAsync));
                // The tooltip appears only on the Suspend variant; a null value leaves the title
                // attribute off.
                builder.AddAttribute(112, "title", user.Status == UserStatus.Active ? "Signs them out everywhere and blocks sign-in until reactivated" : null);
                builder.AddContent(113, user.Status == UserStatus.Active ? "Suspend" : "Reactivate");
                builder.CloseElement();
                builder.AddMarkupContent(114, "\r\n                    ");
                builder.OpenElement(115, "button");
                builder.AddAttribute(116, "class", "lorrirex-btn lorrirex-btn-outline");
                builder.AddAttribute(117, "disabled", _busy);
                builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UnlockAsync));
                builder.AddContent(119, "Clear sign-in lockout");
                builder.CloseElement();
                builder.AddMarkupContent(120, "\r\n                    ");
                builder.OpenElement(121, "button");
                builder.AddAttribute(122, "class", "lorrirex-btn lorrirex-btn-outline");
                builder.AddAttribute(123, "disabled", _busy);
                builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RevokeAllAsync));
                builder.AddContent(125, "Sign out everywhere");
                builder.CloseElement();
                builder.AddMarkupContent(126, "\r\n                    ");
                builder.OpenElement(127, "button");
                builder.AddAttribute(128, "class", "lorrirex-btn lorrirex-btn-outline");
                builder.AddAttribute(129, "disabled", _busy);
                // Only shows or hides the password row; nothing is sent until Set is pressed.
                builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _resetting = !_resetting; }));
                builder.AddContent(131, "Reset password");
                builder.CloseElement();
                builder.CloseElement();
                if (_resetting)
                {
                    builder.OpenElement(132, "div");
                    builder.AddAttribute(133, "style", "display:flex;gap:8px;margin-top:10px");
                    builder.OpenElement(134, "input");
                    builder.AddAttribute(135, "class", "lorrirex-input");
                    builder.AddAttribute(136, "type", "password");
                    builder.AddAttribute(137, "placeholder", "New password");
                    builder.AddAttribute(138, "autocomplete", "new-password");
                    builder.AddAttribute(139, "value", BindConverter.FormatValue(_newPassword));
                    // Binds on oninput so _newPassword follows each keystroke, which keeps the Set
                    // button's disabled state current while typing.
                    builder.AddAttribute(140, "oninput", EventCallback.Factory.CreateBinder(this, value => _newPassword = value!, _newPassword));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(141, "\r\n                        ");
                    builder.OpenElement(142, "button");
                    builder.AddAttribute(143, "class", "lorrirex-btn lorrirex-btn-accent");
                    // Set stays disabled for an empty or whitespace-only password as well as
                    // during another action.
                    builder.AddAttribute(144, "disabled", _busy || string.IsNullOrWhiteSpace(_newPassword));
                    builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetPasswordAsync));
                    builder.AddContent(146, "Set");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            // The outcome of the last drawer action; cleared when an action starts or another
            // account is opened.
            if (_message != null)
            {
                builder.OpenElement(147, "p");
                builder.AddAttribute(148, "style", "margin:10px 0 0;font-size:13px;color:" + (_messageIsError ? "var(--danger)" : "var(--text-3)"));
                builder.AddContent(149, _message);
                builder.CloseElement();
            }

            builder.AddMarkupContent(150, "<h2>Sessions</h2>");
            // With no sessions the note is shown, and the list container below is still rendered,
            // just empty.
            if (_open.Sessions.Count == 0)
            {
                builder.AddMarkupContent(151, "<p class=\"lorrirex-admin-note\" style=\"margin:0\">Not signed in anywhere.</p>");
            }
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "lorrirex-drawer-list");
            foreach (var session in _open.Sessions)
            {
                builder.OpenElement(154, "div");
                builder.AddAttribute(155, "class", "lorrirex-drawer-item");
                builder.OpenElement(156, "div");
                builder.AddAttribute(157, "style", "min-width:0");
                builder.OpenElement(158, "div");
                builder.AddAttribute(159, "class", "lorrirex-cell-name");
                builder.AddContent(160, session.DeviceName ?? "Unnamed device");
                builder.CloseElement();
                builder.AddMarkupContent(161, "\r\n                            ");
                builder.OpenElement(162, "div");
                builder.AddAttribute(163, "class", "lorrirex-cell-sub");
                // A revoked session shows when it was signed out; an active one shows when it
                // started and when it was last active.
                builder.AddContent(164, session.RevokedAt is { } revoked
                    ? "Signed out " + Date(revoked)
                    : "Signed in " + Date(session.CreatedAt) + " · active " + Date(session.LastSeenAt));
                builder.CloseElement();
                builder.CloseElement();
                // Already revoked sessions get no button, and none appear when the account cannot
                // be managed.
                if (session.RevokedAt is null && canManage)
                {
                    builder.OpenElement(165, "button");
                    builder.AddAttribute(166, "class", "lorrirex-msg-action danger");
                    builder.AddAttribute(167, "disabled", _busy);
                    // The lambda captures this loop's session, so each button revokes its own
                    // session.
                    builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevokeAsync(session)));
                    builder.AddContent(169, "Sign out");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(170, "\r\n\r\n            ");

            builder.AddMarkupContent(171, "<h2>Devices</h2>\r\n            ");
            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "class", "lorrirex-drawer-list");
            // Unlike sessions and activity, devices have no empty-state note; an empty list
            // renders an empty container.
            foreach (var device in _open.Devices)
            {
                builder.OpenElement(174, "div");
                builder.AddAttribute(175, "class", "lorrirex-drawer-item");
                builder.OpenElement(176, "div");
                builder.AddAttribute(177, "style", "min-width:0");
                builder.OpenElement(178, "div");
                builder.AddAttribute(179, "class", "lorrirex-cell-name");
                builder.AddContent(180, device.DisplayName ?? "Unnamed device");
                builder.CloseElement();
                builder.AddMarkupContent(181, "\r\n                            ");
                builder.OpenElement(182, "div");
                builder.AddAttribute(183, "class", "lorrirex-cell-sub");
                builder.AddContent(184, "Added ");
                builder.AddContent(185, Date(device.RegisteredAt));
                builder.AddContent(186, device.LastSeenAt is { } deviceSeen ? " · seen " + Date(deviceSeen) : "");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(187, "\r\n                        ");
                builder.OpenElement(188, "span");
                builder.AddAttribute(189, "class", "lorrirex-cell-sub");
                builder.AddContent(190, device.HasSigningKey ? "Signs messages" : "No signing key");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(191, "\r\n\r\n            ");

            builder.AddMarkupContent(192, "<h2>Recent activity</h2>");
            if (_open.RecentAudit.Count == 0)
            {
                builder.AddMarkupContent(193, "<p class=\"lorrirex-admin-note\" style=\"margin:0\">Nothing recorded.</p>");
            }
            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "lorrirex-drawer-list");
            foreach (var entry in _open.RecentAudit)
            {
                builder.OpenElement(196, "div");
                builder.AddAttribute(197, "class", "lorrirex-drawer-item");
                builder.OpenElement(198, "div");
                builder.AddAttribute(199, "style", "min-width:0");
                builder.OpenElement(200, "div");
                builder.AddAttribute(201, "class", "lorrirex-cell-name");
                builder.AddContent(202, entry.Action);
                builder.CloseElement();
                builder.AddMarkupContent(203, "\r\n                            ");
                builder.OpenElement(204, "div");
                builder.AddAttribute(205, "class", "lorrirex-cell-sub");
                // Actor wording: the account itself gives "By them", a null actor gives "By the
                // system", and anyone else is named through the chat service's display-name
                // lookup.
                builder.AddContent(206, entry.ActorUserId == user.Id
                    ? "By them"
                    : entry.ActorUserId == null
                    ? "By the system"
                    : "By " + Chat.DisplayNameOf(entry.ActorUserId));
                builder.AddContent(207, string.IsNullOrEmpty(entry.Detail) ? "" : " · " + entry.Detail);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(208, "\r\n                        ");
                builder.OpenElement(209, "span");
                builder.AddAttribute(210, "class", "lorrirex-cell-sub");
                builder.AddContent(211, Date(entry.At));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Column definitions capture the Date and StatusTag helpers and are built once; returning
    /// LoadAsync makes the first page fetch part of initialization.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        _columns =
        [
            new DataColumn<LorrirexAdminUser>("Person", account => builder =>
            {
                builder.OpenElement(212, "div");
                builder.AddAttribute(213, "class", "lorrirex-cell-person");
                builder.OpenComponent<UserAvatar>(214);
                builder.AddComponentParameter(215, nameof(UserAvatar.UserId), account.User.Id);
                builder.AddComponentParameter(216, nameof(UserAvatar.Name), account.User.DisplayName);
                builder.AddComponentParameter(217, nameof(UserAvatar.Size), 30);
                builder.CloseComponent();
                builder.AddMarkupContent(218, "\r\n                ");
                builder.OpenElement(219, "div");
                builder.OpenElement(220, "div");
                builder.AddAttribute(221, "class", "lorrirex-cell-name");
                builder.AddContent(222, account.User.DisplayName);
                builder.CloseElement();
                builder.AddMarkupContent(223, "\r\n                    ");
                builder.OpenElement(224, "div");
                builder.AddAttribute(225, "class", "lorrirex-cell-sub");
                builder.AddContent(226, "@" + (account.User.UserName ?? account.User.Id));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }, "name"),
            new DataColumn<LorrirexAdminUser>("Status", account => StatusTag(account.User.Status), Width: "120px"),
            new DataColumn<LorrirexAdminUser>("Role", account => account.IsConfiguredAdmin
                ? builder => builder.AddMarkupContent(227, "<span class=\"lorrirex-tag\">Configured admin</span>\r\n")
                : account.User.Role == LorrirexRole.Admin
                ? builder => builder.AddMarkupContent(228, "<span class=\"lorrirex-tag\">Admin</span> ")
                : builder => builder.AddMarkupContent(229, "<span>Member</span>"), Width: "150px"),
            new DataColumn<LorrirexAdminUser>("Joined", account => builder =>
            {
                builder.OpenElement(230, "span");
                builder.AddContent(231, Date(account.User.CreatedAt));
                builder.CloseElement();
            }, "created", "140px"),
            new DataColumn<LorrirexAdminUser>("Last seen", account => account.IsOnline
                ? builder => builder.AddMarkupContent(232, "<span style=\"color:var(--online)\">Online</span>\r\n")
                : builder =>
                {
                    builder.OpenElement(233, "span");
                    builder.AddContent(234, account.User.LastSeenAt is { } seen ? Date(seen) : "—");
                    builder.CloseElement();
                }, Width: "140px"),
        ];
        return LoadAsync();
    }

    /// <summary>
    /// Sends the current search, filters, sort and paging to the server and stores the result.
    /// Loads can overlap; for example, load 3 is running when load 4 starts, so when 3 returns it
    /// sees _generation is 4 and discards its page. _loading stays true until load 4 ends.
    /// </summary>
    private async Task LoadAsync()
    {
        var generation = ++_generation;
        _loading = true;
        try
        {
            // The query arguments are read when the call is made, so a later change to the fields
            // affects only later loads.
            var page = await Admin.CallAsync(api => api.QueryAdminUsersAsync(
                _search, _status, _role, _sortByCreated, _descending, _pageNumber, _pageSize));
            if (generation != _generation)
            {
                return;
            }
            // Account rows carry complete user records, good for avatars, too.
            Chat.LearnUsers(page.Items.Select(item => item.User));
            _page = page;
            // A successful current load clears any earlier error.
            _error = null;
        }
        catch (HttpRequestException ex)
        {
            // A superseded load's failure is dropped, as its result would be.
            if (generation == _generation)
            {
                _error = ex.Message;
            }
        }
        finally
        {
            // Only the newest load may clear _loading, so the table keeps showing loading while a
            // newer request is still in flight.
            if (generation == _generation)
            {
                _loading = false;
            }
        }
    }

    /// <summary>
    /// A new search returns to page 1, since the old page number may be past the end of the new
    /// results.
    /// </summary>
    private Task SearchAsync(string search)
    {
        _search = search;
        _pageNumber = 1;
        return LoadAsync();
    }

    private Task FilterStatusAsync(ChangeEventArgs args)
    {
        // The "Any status" option has an empty value, which fails to parse and so sets the filter
        // to null.
        _status = Enum.TryParse<UserStatus>(args.Value?.ToString(), out var status) ? status : null;
        _pageNumber = 1;
        return LoadAsync();
    }

    private Task FilterRoleAsync(ChangeEventArgs args)
    {
        // Same as the status filter: the empty "Any role" value fails to parse and clears the
        // filter.
        _role = Enum.TryParse<LorrirexRole>(args.Value?.ToString(), out var role) ? role : null;
        _pageNumber = 1;
        return LoadAsync();
    }

    /// <summary>
    /// Clicking the active key flips the direction; switching keys sets a starting direction. For
    /// example, from name ascending, clicking "created" sets _sortByCreated and _descending both
    /// true (newest first); clicking it again makes it ascending; clicking name then starts
    /// ascending. Any key other than "created" is treated as the name sort.
    /// </summary>
    private Task SortAsync(string key)
    {
        var created = key == "created";
        if (created == _sortByCreated)
        {
            _descending = !_descending; // newest and Z-first lead when descending
        }
        else
        {
            _sortByCreated = created;
            // The starting direction follows the key: descending for creation date, ascending for
            // name.
            _descending = created;
        }

        _pageNumber = 1;
        return LoadAsync();
    }

    /// <summary>
    /// Changes only the page; search, filters and sort are kept.
    /// </summary>
    private Task GoToPageAsync(int page)
    {
        _pageNumber = page;
        return LoadAsync();
    }

    private Task ChangePageSizeAsync(int size)
    {
        // The page number resets because the old index would point at different rows with a new
        // page size.
        _pageSize = size;
        _pageNumber = 1;
        return LoadAsync();
    }

    // ----- Account drawer ----------------

    private async Task OpenAsync(LorrirexAdminUser account)
    {
        _resetting = false;
        _newPassword = string.Empty;
        _message = null;
        await RefreshOpenAsync(account.User.Id);
    }

    /// <summary>
    /// Replaces _open only on success. On failure the message goes to _error, which the table
    /// shows, and _open keeps its previous value.
    /// </summary>
    private async Task RefreshOpenAsync(string userId)
    {
        try
        {
            _open = await Admin.CallAsync(api => api.GetAdminUserAsync(userId));
        }
        catch (HttpRequestException ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// Leaves the message and password fields as they are; OpenAsync clears them when the next
    /// account opens.
    /// </summary>
    private void Close() => _open = null;

    /// <summary>
    /// Runs a drawer action against the open account, then reloads the open account and the list.
    /// </summary>
    private async Task ActAsync(Func<string, Task> action, string done)
    {
        // Does nothing when the drawer is closed or an action is already running, so repeated
        // clicks cannot start overlapping requests.
        if (_open is not { } account || _busy)
        {
            return;
        }

        // The id is read before any await, so the action, the refresh and the message all concern
        // the account open when the action started.
        var userId = account.Account.User.Id;
        _busy = true;
        _message = null;
        try
        {
            await action(userId);
            // The success message is set before the reloads. Both reloads catch their own HTTP
            // failures, so a failed refresh does not replace the success message.
            _message = done;
            _messageIsError = false;
            await RefreshOpenAsync(userId);
            await LoadAsync();
        }
        catch (LorrirexReauthRequiredException)
        {
            _message = "Not changed: confirming it's you was cancelled.";
            _messageIsError = true;
        }
        catch (HttpRequestException ex)
        {
            _message = ex.Message;
            _messageIsError = true;
        }
        finally
        {
            // Runs on every exit path, so the buttons are enabled again after success or failure.
            _busy = false;
        }
    }

    private Task ToggleRoleAsync()
    {
        // The direction is decided from the role shown when the button was clicked; the button
        // exists only while _open is set.
        var makeAdmin = _open!.Account.User.Role != LorrirexRole.Admin;
        return ActAsync(
            userId => Admin.CallAsync(api => api.SetUserRoleAsync(
                userId, makeAdmin ? LorrirexRole.Admin : LorrirexRole.Member)),
            makeAdmin ? "Now an admin." : "No longer an admin.");
    }

    private Task ToggleStatusAsync()
    {
        // Only an Active account is suspended; any other status, Suspended included, is set back
        // to Active.
        var suspend = _open!.Account.User.Status == UserStatus.Active;
        return ActAsync(
            userId => Admin.CallAsync(api => api.AdminSetUserStatusAsync(
                userId, suspend ? UserStatus.Suspended : UserStatus.Active)),
            suspend ? "Suspended and signed out everywhere." : "Reactivated.");
    }

    private Task UnlockAsync() => ActAsync(
        userId => Admin.CallAsync(api => api.AdminUnlockAsync(userId)),
        "Sign-in lockout cleared.");

    private Task RevokeAllAsync() => ActAsync(
        userId => Admin.CallAsync(api => api.AdminRevokeAllSessionsAsync(userId)),
        "Signed out everywhere.");

    /// <summary>
    /// Revokes a single session, identified by its id, of the open account.
    /// </summary>
    private Task RevokeAsync(LorrirexAdminSession session) => ActAsync(
        userId => Admin.CallAsync(api => api.AdminRevokeSessionAsync(userId, session.SessionId)),
        "Signed out of that device.");

    private async Task ResetPasswordAsync()
    {
        // The password is copied before the await, so typing during the request does not change
        // what is sent.
        var password = _newPassword;
        await ActAsync(
            userId => Admin.CallAsync(api => api.AdminResetPasswordAsync(userId, password)),
            "Password set; they were signed out everywhere.");
        // The input is cleared and hidden only after success; on failure the typed password stays
        // for another try.
        if (!_messageIsError)
        {
            _resetting = false;
            _newPassword = string.Empty;
        }
    }

    // ----- Format helpers ------------------------------------------------

    private static RenderFragment StatusTag(UserStatus status) => status switch
    {
        UserStatus.Active => builder => builder.AddMarkupContent(235, "<span>Active</span>"),
        UserStatus.Suspended => builder => builder.AddMarkupContent(236, "<span class=\"lorrirex-tag warn\">Suspended</span>"),
        _ => builder =>
        {
            builder.OpenElement(237, "span");
            builder.AddAttribute(238, "class", "lorrirex-tag danger");
            builder.AddContent(239, status);
            builder.CloseElement();
            builder.AddMarkupContent(240, "\r\n");
        },
    };

    /// <summary>
    /// Converts to local time and picks the format by year: "MMM d, HH:mm" when the value's year
    /// equals the current year, otherwise "MMM d, yyyy" with no time.
    /// </summary>
    private static string Date(DateTimeOffset value)
    {
        var local = value.ToLocalTime();
        return local.ToString(value.Year == DateTimeOffset.Now.Year ? "MMM d, HH:mm" : "MMM d, yyyy");
    }
}
