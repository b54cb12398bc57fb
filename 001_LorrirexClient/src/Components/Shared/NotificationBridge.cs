/*
 * Subscribes to the coordinator's SoundRequested event when initialized and plays a sound through
 * JS each time it fires. After the first render it asks the coordinator for permission and ignores
 * any failure. Dispose unsubscribes so the coordinator stops calling this component.
 */
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Lorrirex.Client.Components.Shared;

/// <summary>Routes <see cref="NotificationCoordinator"/>'s request for a sound to the JS
/// player. Renders nothing.</summary>
public class NotificationBridge : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NotificationCoordinator Coordinator { get; set; } = null!;

    protected override void OnInitialized()
        => Coordinator.SoundRequested += OnSoundRequested;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
            try { await Coordinator.EnsurePermissionAsync(); }
            catch (Exception) { }
    }

    /// <summary>
    /// Fire-and-forget on the component's dispatcher; errors from a disconnected circuit, a failing
    /// script or a disposed runtime are swallowed.
    /// </summary>
    private void OnSoundRequested() => _ = InvokeAsync(async () =>
    {
        try { await JS.InvokeVoidAsync("lorrirexUi.playPing"); }
        catch (Exception ex) when (ex is JSDisconnectedException or JSException or ObjectDisposedException) { }
    });

    public void Dispose() => Coordinator.SoundRequested -= OnSoundRequested;
}
