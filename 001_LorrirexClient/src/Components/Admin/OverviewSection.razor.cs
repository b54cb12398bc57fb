using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lorrirex.Client.Components.Admin;

/// <summary>
/// Dashboard section that loads summary figures once on first render and shows them as stat tiles
/// and usage meters.
/// </summary>
public class OverviewSection : ComponentBase
{
    [Inject] private AdminApi Admin { get; set; } = default!;

    private LorrirexAdminOverview? _overview;

    private string? _error;
    private bool _loading;

    /// <inheritdoc />
    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            // The error is cleared only after a successful load, so a failed reload keeps the
            // earlier figures and shows the message.
            _overview = await Admin.CallAsync(api => api.GetAdminOverviewAsync());
            _error = null;
        }
        catch (HttpRequestException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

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
        // The wording follows where the limit comes from. The pinned flag matters only when a
        // limit exists.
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
        __builder.AddContent(24, limit is { } l ? $" / {l:N0}" : string.Empty);
        __builder.CloseElement();
        __builder.CloseElement();

        // A meter is drawn only for a positive limit, which also keeps the division below away
        // from zero.
        if (limit is { } max && max > 0)
        {
            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "class", "lorrirex-meter " + (used >= max ? "is-full" : null));
            __builder.OpenElement(27, "span");
            // Integer percentage, capped at 100 so overuse cannot overflow the bar. For example,
            // 45 used of 60 gives 75%, and 90 used of 60 gives 100.
            __builder.AddAttribute(28, "style", "width:" + Math.Min(100, used * 100 / max).ToString() + "%");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    };
}
