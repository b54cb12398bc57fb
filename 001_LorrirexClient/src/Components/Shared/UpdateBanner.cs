/*
 * Checks once for an update during initialization and keeps the resulting status, rendering the
 * banner only when an update is available and it hasn't been dismissed. A blocked status removes
 * the dismiss button. With self-update support the button applies the update and restarts;
 * otherwise a download link is shown. The token source created during initialization is shared by
 * the check and the apply call, and Dispose cancels it.
 */
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Lorrirex.Client.Components.Shared;

/// <summary>Non-blocking "an update is available" notice. A blocked update shows as
/// "Update required" and cannot be dismissed.</summary>
public class UpdateBanner : ComponentBase, IDisposable
{
    [Inject] private IUpdateService Updates { get; set; } = null!;
    [Inject] private ILogger<UpdateBanner> Logger { get; set; } = null!;

    /// <summary>
    /// Null until the check returns; it stays null if the check fails, so the banner never renders.
    /// </summary>
    private UpdateStatus? _status;
    private bool _dismissed;
    private bool _busy;
    private CancellationTokenSource? _cts;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var status = _status;
        // Dismissal lives only in this instance's field, so a new instance checks and shows the
        // banner again.
        if (status is null || !status.UpdateAvailable || _dismissed)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lorrirex-update-banner " + (status.Blocked ? "is-blocked" : ""));
        builder.AddAttribute(2, "role", "status");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "lorrirex-update-text");
        builder.OpenElement(5, "strong");
        builder.AddContent(6, status.Blocked ? "Update required" : "Update available");
        builder.CloseElement();
        builder.AddMarkupContent(7, " ");
        builder.OpenElement(8, "span");
        builder.AddContent(9, status.Message);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "lorrirex-update-actions");
        if (Updates.SupportsSelfUpdate)
        {
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "lorrirex-update-btn");
            // Disabled while busy; ApplyAsync also returns early on _busy, covering clicks that
            // arrive before the re-render.
            builder.AddAttribute(14, "disabled", _busy);
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAsync));
            builder.AddContent(16, _busy ? "Updating…" : "Update and restart");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(17, "<a class=\"lorrirex-update-btn\" href=\"https://download.example/#download\" target=\"_blank\">Get the update</a>");
        }

        if (!status.Blocked)
        {
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "lorrirex-update-dismiss");
            builder.AddAttribute(20, "title", "Dismiss");
            // The click handler re-renders the component, and the early return in BuildRenderTree
            // then hides the banner.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dismissed = true));
            builder.AddContent(22, "✕");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        _cts = new CancellationTokenSource();
        try
        {
            _status = await Updates.CheckAsync(_cts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures other than cancellation are logged at debug level only, leaving _status
            // null and the banner hidden.
            Logger.LogDebug(ex, "Update check failed.");
        }
    }

    private async Task ApplyAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // On success the app restarts, so the flag is only reset when the update did not go through.
            if (!await Updates.ApplyUpdateAndRestartAsync(_cts?.Token ?? default))
                _busy = false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogWarning(ex, "Applying the update failed.");
            // Resets the flag so the user can try again.
            _busy = false;
        }
    }

    public void Dispose()
    {
        // Cancels a check or update still in progress when the banner is removed.
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
