/*
 * Renders the admin console: a side nav with a back button and one link per admin section, a main
 * area that shows the selected section's component only to a signed-in, connected admin, and a
 * reauthentication dialog. On start it registers ConfirmIdentityAsync as the AdminApi identity
 * hook, and it re-renders whenever chat state changes. A confirmation request stores a pending
 * TaskCompletionSource, which opens the dialog. The dialog's OnDone goes to FinishConfirmation,
 * which clears that field and completes the waiting request. Dispose detaches both hooks and
 * answers any pending request with false.
 */
using Lorrirex.Client.Components.Admin;
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lorrirex.Client.Components.Pages.Admin;

[Route("/admin")]
[Route("/admin/{Section}")]
public class AdminShell : ComponentBase, IDisposable
{
    /// <summary>
    /// The pending identity confirmation; non-null means the dialog is open, and every request that
    /// arrives while it is open shares its task.
    /// </summary>
    private TaskCompletionSource<bool>? _confirmation;
    /// <summary>
    /// The method shown in the dialog; it is replaced only when a new confirmation starts.
    /// </summary>
    private string _confirmMethod = "password";

    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] AdminApi Admin { get; set; } = default!;
    [Inject] LorrirexChatService Chat { get; set; } = default!;

    [Parameter] public string? Section { get; set; }

    /// <summary>
    /// Resolved again on each render from the route's Section value.
    /// </summary>
    private AdminSection Current => AdminSections.Find(Section);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var current = Current;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lorrirex-admin");

        builder.OpenElement(2, "nav");
        builder.AddAttribute(3, "class", "lorrirex-admin-nav");
        builder.AddAttribute(4, "aria-label", "Admin");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "lorrirex-admin-nav-head");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "lorrirex-icon-btn sm");
        builder.AddAttribute(9, "title", "Back to chats");
        builder.AddAttribute(10, "aria-label", "Back to chats");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(12, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"m15 18-6-6 6-6\"></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(13, " ");
        builder.AddMarkupContent(14, "<span>Admin</span>");
        builder.CloseElement();

        foreach (var section in AdminSections.All)
        {
            // Compared against the section resolved once at the top of the render.
            var active = section == current;
            builder.OpenElement(15, "a");
            // An inactive link gets the class "lorrirex-admin-nav-link " with a trailing space,
            // because null concatenates as an empty string.
            builder.AddAttribute(16, "class", "lorrirex-admin-nav-link " + (active ? "is-active" : null));
            builder.AddAttribute(17, "href", "admin/" + section.Id);
            // A null value leaves the attribute off, so only the active link carries aria-current.
            builder.AddAttribute(18, "aria-current", active ? "page" : null);
            builder.OpenElement(19, "svg");
            builder.AddAttribute(20, "viewBox", "0 0 24 24");
            builder.AddAttribute(21, "fill", "none");
            builder.AddAttribute(22, "stroke", "currentColor");
            builder.AddAttribute(23, "stroke-width", "1.8");
            builder.AddAttribute(24, "stroke-linecap", "round");
            builder.AddAttribute(25, "stroke-linejoin", "round");
            builder.OpenElement(26, "path");
            builder.AddAttribute(27, "d", section.IconPath);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(28, " ");
            builder.AddContent(29, section.Title);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(31, "main");
        builder.AddAttribute(32, "class", "lorrirex-admin-main");
        // The checks run in order (signed in, then admin, then connected), so the first failing
        // one decides which note appears.
        if (!Chat.IsAuthenticated)
        {
            builder.AddMarkupContent(33, "<p class=\"lorrirex-admin-note\">Sign in to manage this server.</p>");
        }
        else if (!Chat.IsCurrentUserAdmin)
        {
            builder.AddMarkupContent(34, "<p class=\"lorrirex-admin-note\">Only Lorrirex admins can open the admin console.</p>");
        }
        else if (!Chat.IsServerConnected)
        {
            builder.AddMarkupContent(35, "<p class=\"lorrirex-admin-note\">The admin console needs a connection to the server.</p>");
        }
        else
        {
            builder.OpenComponent<DynamicComponent>(36);
            builder.AddComponentParameter(37, "Type", current.Component);
            // Keying on the section id makes a section switch replace the DynamicComponent
            // instance instead of updating the old one.
            builder.SetKey(current.Id);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenComponent<ReauthDialog>(39);
        builder.AddComponentParameter(40, "IsOpen", _confirmation is not null);
        builder.AddComponentParameter(41, "Method", _confirmMethod);
        builder.AddComponentParameter(42, "OnDone", EventCallback.Factory.Create<bool>(this, FinishConfirmation));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Paired with the unsubscribe in Dispose.
        Chat.StateChanged += OnChatStateChanged;
        // Admin requests that need a fresh proof of identity open the reauthentication dialog through this hook.
        Admin.ConfirmIdentity = ConfirmIdentityAsync;
    }

    public void Dispose()
    {
        Chat.StateChanged -= OnChatStateChanged;
        // The hook is cleared only while it still points at this instance, so a hook that another
        // instance has set since then stays in place.
        if (Admin.ConfirmIdentity == ConfirmIdentityAsync) Admin.ConfirmIdentity = null;
        // A request still waiting on the dialog gets false instead of waiting forever.
        _confirmation?.TrySetResult(false);
    }

    /// <summary>
    /// The field is read and written on the renderer's context. If a dialog is already open, a
    /// second call reuses its task, so the second call's method is never shown.
    /// </summary>
    private async Task<bool> ConfirmIdentityAsync(string method)
    {
        Task<bool>? answer = null;
        await InvokeAsync(() =>
        {
            if (_confirmation is null)
            {
                _confirmMethod = method;
                // Continuations run asynchronously, so completing the task from FinishConfirmation
                // does not run the waiting admin request inline on the renderer.
                _confirmation = new(TaskCreationOptions.RunContinuationsAsynchronously);
                StateHasChanged();
            }
            answer = _confirmation.Task;
        });
        // The answer is awaited outside InvokeAsync so the renderer is not blocked while the
        // dialog is open.
        return await answer!;
    }

    private void FinishConfirmation(bool confirmed)
    {
        var finished = _confirmation;
        // The field is cleared before the result is set, so a request that follows the answer
        // opens a new dialog instead of reusing the finished task.
        _confirmation = null;
        finished?.TrySetResult(confirmed);
    }

    // Chat state changes may arrive from other threads — hop onto the renderer's before touching it.
    private void OnChatStateChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Returns to the root page, which lists the chats.
    /// </summary>
    private void GoBack() => Nav.NavigateTo("/");
}
