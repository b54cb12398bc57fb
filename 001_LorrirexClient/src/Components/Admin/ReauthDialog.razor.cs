/*
 * Shows a modal that re-confirms the admin before a protected change and reports the outcome
 * through OnDone: true only after the server accepts the password, false on cancel or when a
 * single sign-on user chooses to sign in again. The parent controls visibility through IsOpen.
 * OnParametersSet wipes typed text each time the dialog opens. Method decides whether the body
 * holds a password field or a sign-in-again note. ConfirmAsync sends the password through AdminApi
 * and keeps the dialog open with an error when it is refused.
 */
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lorrirex.Client.Components.Admin;

/// <summary>
/// Asks for the password again before an admin change goes through. The server keeps proof for
/// a few minutes, so one confirmation covers several changes.
/// </summary>
public class ReauthDialog : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private LorrirexChatService Chat { get; set; } = null!;
    [Inject] private AdminApi Admin { get; set; } = null!;

    private string _password = string.Empty;
    private string? _error;
    private bool _busy;
    /// <summary>
    /// Holds the IsOpen value from the previous parameter set, so an open can be told apart from a
    /// re-render while already open.
    /// </summary>
    private bool _wasOpen;

    /// <summary>"password" for a local account, "signin" for one that signs in through SSO.</summary>
    [Parameter] public string Method { get; set; } = "password";
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback<bool> OnDone { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsOpen) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lorrirex-modal-scrim");
        // A click on the backdrop cancels. The stop-propagation on the inner panel keeps clicks
        // inside the dialog from reaching this handler.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "lorrirex-modal");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "lorrirex-reauth-title");
        builder.AddEventStopPropagationAttribute(8, "onclick", true);
        builder.AddMarkupContent(9,
            "<div class=\"lorrirex-modal-head\"><div style=\"flex:1;min-width:0\">"
            + "<div class=\"lorrirex-modal-title\" id=\"lorrirex-reauth-title\">Confirm it's you</div>"
            + "<div class=\"lorrirex-modal-desc\">Changes to accounts and settings need a recent sign-in. This lasts a few minutes.</div>"
            + "</div></div>");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "lorrirex-modal-pad");
        builder.AddAttribute(12, "style", "display:flex;flex-direction:column;gap:12px");
        if (Method == "signin")
        {
            builder.AddMarkupContent(13,
                "<p class=\"lorrirex-admin-note\" style=\"margin:0\">"
                + "Your account signs in through single sign-on, so there is no password to confirm. "
                + "Sign in again, then come back and repeat the change.</p>");
        }
        else
        {
            builder.OpenElement(14, "input");
            builder.AddAttribute(15, "class", "lorrirex-input");
            builder.AddAttribute(16, "type", "password");
            builder.AddAttribute(17, "placeholder", "Your password");
            builder.AddAttribute(18, "autocomplete", "current-password");
            builder.AddAttribute(19, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
            builder.AddAttribute(20, "value", BindConverter.FormatValue(_password));
            // The binder writes every keystroke into _password, so the Confirm button's disabled
            // state follows the field as the user types.
            builder.AddAttribute(21, "oninput",
                EventCallback.Factory.CreateBinder(this, value => _password = value ?? string.Empty, _password));
            // Marks value as the attribute this binder updates, so a re-render does not fight the
            // browser over the field's contents.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            if (_error is not null)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "lorrirex-admin-error");
                builder.AddContent(24, _error);
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "lorrirex-modal-foot");
        builder.AddAttribute(28, "style", "justify-content:flex-end");

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "lorrirex-btn lorrirex-btn-ghost");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.AddContent(32, "Cancel");
        builder.CloseElement();

        if (Method == "signin")
        {
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "lorrirex-btn lorrirex-btn-accent");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignInAgainAsync));
            builder.AddContent(36, "Sign in again");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "lorrirex-btn lorrirex-btn-accent");
            // Disabled while a check is in flight or the field is empty; ConfirmAsync repeats both
            // tests because Enter reaches it without the button.
            builder.AddAttribute(39, "disabled", _busy || string.IsNullOrEmpty(_password));
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
            builder.AddContent(41, _busy ? "Checking…" : "Confirm");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Resets only on a closed-to-open change. False then true clears the old password and error,
    /// while true then true keeps what is being typed.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (IsOpen && !_wasOpen)
        {
            _password = string.Empty;
            _error = null;
        }
        _wasOpen = IsOpen;
    }

    /// <summary>
    /// Blazor re-renders after the first await, so the button shows "Checking…" during the call.
    /// The password is cleared after every answer, accepted or not. A refusal keeps the dialog open
    /// with a message. Only HttpRequestException is turned into a shown error; any other exception
    /// leaves this method, although finally still clears _busy.
    /// </summary>
    private async Task ConfirmAsync()
    {
        // Guards against a second submit, for example Enter pressed again while the first request
        // is pending.
        if (_busy || string.IsNullOrEmpty(_password)) return;
        _busy = true;
        _error = null;
        try
        {
            var result = await Admin.ElevateAsync(_password);
            _password = string.Empty;
            if (result.Elevated) await OnDone.InvokeAsync(true);
            else _error = "That did not work. Try again.";
        }
        catch (HttpRequestException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private Task OnKeyDown(KeyboardEventArgs args)
    {
        return args.Key == "Enter" ? ConfirmAsync() : Task.CompletedTask;
    }

    private Task CancelAsync() => OnDone.InvokeAsync(false);

    /// <summary>
    /// Closes the dialog first, then ends the session and sends the user to the login page. Any
    /// change waiting on this dialog therefore sees false.
    /// </summary>
    private async Task SignInAgainAsync()
    {
        await OnDone.InvokeAsync(false);
        await Chat.LogoutAsync();
        Nav.NavigateTo("/login");
    }
}
