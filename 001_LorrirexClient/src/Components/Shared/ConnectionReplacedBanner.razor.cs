using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lorrirex.Client.Components.Shared;

/// <summary>
/// Shown only while THIS instance's socket was evicted because another
/// instance signed in with its device ssh identity. A replacement is a
/// deliberate hand-off, so it gets its own banner with a manual reconnect
/// instead of reconnecting on its own. Hidden automatically once connected
/// here.
/// </summary>
public class ConnectionReplacedBanner : ComponentBase, IDisposable
{
    private bool _busy;

    [Inject]
    private LorrirexChatService Chat { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing unless this instance was replaced; a state change re-evaluates this,
        // hiding the banner once reconnected.
        if (!Chat.IsSocketReplaced)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lorrirex-update-banner is-blocked");
        builder.AddAttribute(2, "role", "status");
        builder.AddMarkupContent(3,
            "<div class=\"lorrirex-update-text\"><strong>Connected elsewhere</strong>\r\n" +
            "            <span>Lorrirex signed in from another window with this device's identity, so this one stopped receiving messages.</span></div>\r\n\r\n        ");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "lorrirex-update-actions");

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "lorrirex-update-btn");
        builder.AddAttribute(8, "disabled", _busy);
        builder.AddAttribute(9, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, ReconnectAsync));
        builder.AddContent(10, _busy ? "Reconnecting…" : "Reconnect here");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Chat.StateChanged += OnChatStateChanged;
    }

    public void Dispose()
    {
        // Unsubscribes so the long-lived service stops holding and re-rendering a disposed
        // component.
        Chat.StateChanged -= OnChatStateChanged;
    }

    private void OnChatStateChanged()
    {
        // StateChanged may be raised off the renderer's sync context, so the re-render is
        // marshalled through InvokeAsync; the task is discarded because the handler is
        // synchronous.
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task ReconnectAsync()
    {
        // Guards against a second click landing before the disabled attribute has rendered, so
        // only one RetryAsync runs at a time.
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            await Chat.RetryAsync();
        }
        finally
        {
            // Cleared in finally so a failed retry re-enables the button instead of leaving it
            // stuck on "Reconnecting…".
            _busy = false;
        }
    }
}
