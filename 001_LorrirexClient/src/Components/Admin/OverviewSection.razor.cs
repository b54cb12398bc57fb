/*
 * Loads the admin overview through the injected AdminApi when the component initialises and again
 * on each Refresh click, then draws account counts, capacity meters and server settings from it.
 * LoadAsync sets _loading, _error and _overview, and BuildRenderTree reads those three fields to
 * decide what to show. Because a failed load leaves _overview untouched, a failed refresh shows
 * the error above the figures from the last successful load. Stat and Cap return small render
 * fragments that BuildRenderTree inserts for each figure.
 */
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lorrirex.Client.Components.Admin;

public class OverviewSection : ComponentBase
{
    [Inject] private AdminApi Admin { get; set; } = default!;

    /// <summary>
    /// Null until the first successful load, and never reset afterwards, so later failures keep the
    /// older figures on screen.
    /// </summary>
    private LorrirexAdminOverview? _overview;

    private string? _error;
    private bool _loading;

    /// <inheritdoc />
    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // Set before the await so that the render made while the call is pending shows "Loading…"
        // and has the Refresh button disabled.
        _loading = true;
        try
        {
            _overview = await Admin.CallAsync(api => api.GetAdminOverviewAsync());
            // An earlier error is cleared only once a call succeeds, so a message stays visible
            // until a retry works.
            _error = null;
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is handled here, and its message is shown as-is. Any other
            // exception type leaves this method uncaught.
            _error = ex.Message;
        }
        finally
        {
            // Runs on success and on failure alike, so Refresh is re-enabled either way.
            _loading = false;
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(29, "div");
        __builder.AddAttribute(30, "class", "lorrirex-admin-head");
        __builder.AddMarkupContent(31, "<div><h1>Overview</h1>\r\n        <p>Accounts, sign-ups and connections on this server.</p></div>\r\n    ");
        __builder.OpenElement(32, "button");
        __builder.AddAttribute(33, "class", "lorrirex-btn lorrirex-btn-outline");
        __builder.AddAttribute(34, "disabled", _loading);
        __builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        __builder.AddContent(36, "Refresh");
        __builder.CloseElement();
        __builder.CloseElement();

        if (_error is not null)
        {
            __builder.OpenElement(37, "p");
            __builder.AddAttribute(38, "class", "lorrirex-admin-error");
            __builder.AddContent(39, _error);
            __builder.CloseElement();
        }

        // Until a load succeeds there are no figures; a failed first load shows only the error.
        if (_overview is not { } overview)
        {
            if (_loading)
            {
                __builder.AddMarkupContent(40, "<p class=\"lorrirex-admin-note\">Loading…</p>");
            }
            return;
        }

        var registration = overview.Registration;
        __builder.OpenElement(41, "div");
        __builder.AddAttribute(42, "style", "display:grid;grid-template-columns:repeat(auto-fill,minmax(150px,1fr));gap:12px;margin-bottom:20px");
        __builder.AddContent(43, Stat(overview.ActiveUsers, "Active accounts"));
        __builder.AddContent(44, Stat(overview.OnlineUsers, "Online now"));
        __builder.AddContent(45, Stat(overview.Sockets, "Open connections"));
        __builder.AddContent(46, Stat(overview.Admins, "Admins"));
        __builder.AddContent(47, Stat(overview.SignUpsToday, "Sign-ups today"));
        __builder.AddContent(48, Stat(overview.SignUpsLast7Days, "Sign-ups, last 7 days"));
        __builder.AddContent(49, Stat(overview.SuspendedUsers, "Suspended"));
        __builder.AddContent(50, Stat(overview.DisabledUsers, "Disabled"));
        __builder.AddContent(51, Stat(overview.DeletedUsers, "Deleted"));
        __builder.CloseElement();

        __builder.AddMarkupContent(52, "<h2>Capacity</h2>\r\n        ");
        // A limit counts as pinned whenever the registration's matching Pinned value is non-null,
        // whatever that value is.
        __builder.AddContent(53, Cap("Accounts", registration.Status.Accounts, registration.Status.MaxAccounts, registration.PinnedMaxAccounts is not null));
        __builder.AddContent(54, Cap("Sign-ups today", registration.Status.RegisteredToday, registration.Status.MaxRegistrationsPerDay, registration.PinnedMaxPerDay is not null));

        __builder.AddMarkupContent(55, "<h2>Server</h2>\r\n        ");
        // Registration reads "Closed" when Open is false. Otherwise it reads "Open" only if
        // Status.IsOpen is also true, and "Open, but a limit is reached" when it is false.
        foreach (var (label, value) in new[]
        {
            ("Registration", !registration.Open ? "Closed" : registration.Status.IsOpen ? "Open" : "Open, but a limit is reached"),
            ("New channels", overview.Settings.ChannelCreation == CreationPolicy.Everyone ? "Anyone" : "Admins only"),
            ("New groups", overview.Settings.GroupCreation == CreationPolicy.Everyone ? "Anyone" : "Admins only"),
            ("Discovery", overview.DiscoveryMode.ToString()),
            ("Message ordering", overview.Ordering.ToString()),
            ("Admin confirmation lasts", $"{overview.ReauthMinutes} min"),
            ("Version", overview.ServerVersion),
        })
        {
            __builder.OpenElement(56, "div");
            __builder.AddAttribute(57, "class", "lorrirex-admin-row");
            __builder.OpenElement(58, "span");
            __builder.AddAttribute(59, "class", "lorrirex-admin-row-label");
            __builder.AddContent(60, label);
            __builder.CloseElement();
            __builder.OpenElement(61, "span");
            __builder.AddContent(62, value);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// N0 adds the culture's group separators, so 12345 shows as "12,345" under an English culture.
    /// </summary>
    private static RenderFragment Stat(int value, string label) => __builder =>
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "lorrirex-stat");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "lorrirex-stat-value");
        __builder.AddContent(4, value.ToString("N0"));
        __builder.CloseElement();
        __builder.AddMarkupContent(5, "\r\n            ");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "lorrirex-stat-label");
        __builder.AddContent(8, label);
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// The note under the label depends on two inputs. A null limit reads "No limit." whatever
    /// pinned is. A set limit reads as pinned by the operator or as set in Settings.
    /// </summary>
    private static RenderFragment Cap(string label, int used, int? limit, bool pinned) => __builder =>
    {
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "lorrirex-admin-row");
        __builder.AddAttribute(11, "style", "flex-direction:column;align-items:stretch;gap:0");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "style", "display:flex;justify-content:space-between;gap:12px");
        __builder.OpenElement(14, "span");
        __builder.AddAttribute(15, "class", "lorrirex-admin-row-label");
        __builder.AddContent(16, label);
        __builder.AddMarkupContent(17, "\r\n                    ");
        __builder.OpenElement(18, "small");
        __builder.AddContent(19, limit is null
            ? "No limit."
            : pinned
                ? "Limit pinned by the server operator."
                : "Limit set in Settings.");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\r\n                ");
        __builder.OpenElement(21, "span");
        __builder.AddAttribute(22, "style", "font-variant-numeric:tabular-nums");
        __builder.AddContent(23, used.ToString("N0"));
        // The " / limit" suffix appears only when a limit exists, for example "45 / 60". Otherwise
        // the used count stands alone.
        __builder.AddContent(24, limit is { } l ? $" / {l:N0}" : string.Empty);
        __builder.CloseElement();
        __builder.CloseElement();

        // A zero or absent limit draws no meter at all, which also keeps the division below from
        // dividing by zero.
        if (limit is { } max && max > 0)
        {
            __builder.OpenElement(25, "div");
            // "is-full" is added once used reaches or passes the limit.
            __builder.AddAttribute(26, "class", "lorrirex-meter " + (used >= max ? "is-full" : null));
            __builder.OpenElement(27, "span");
            // The percentage uses integer division and is capped at 100. With used 45 and max 60,
            // 4500 / 60 gives 75%. With used 70, 7000 / 60 gives 116, which is shown as 100%.
            __builder.AddAttribute(28, "style", "width:" + Math.Min(100, used * 100 / max) + "%");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    };
}
