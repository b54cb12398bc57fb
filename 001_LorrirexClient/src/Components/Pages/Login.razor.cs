/*
 * Renders a sign-in and registration form with hand-written render-tree calls and sends
 * authentication through the injected chat service. On initialization it subscribes to the
 * service's StateChanged event and leaves for "/" if already authenticated. Otherwise it loads a
 * login server URL from the service and probes that server's configuration. The probe result sets
 * the minimum password length, whether a register link or SSO button appears, and can force the
 * form back to sign-in mode. Submissions validate locally, call the service and navigate home on
 * success. Dispose removes the handler added during initialization.
 */
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace Lorrirex.Client.Components.Pages;

[Route("/login")]
public class Login : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private LorrirexChatService Chat { get; set; } = default!;

    /// <summary>
    /// Bound on every keystroke; while it is blank the editable input is shown instead of the
    /// compact server row.
    /// </summary>
    private string _serverUrl = "";
    private string _userName = "";
    private string _password = "";
    private string _displayName = "";
    private bool _register;
    /// <summary>
    /// Set for the duration of a login call; it disables both submit buttons and makes repeated
    /// submits return early, and is reset in a finally block.
    /// </summary>
    private bool _isSubmitting;
    /// <summary>
    /// Only EditServer sets this and nothing here clears it, so once the server row is clicked the
    /// URL input stays for the life of the component.
    /// </summary>
    private bool _editingServer;
    private string? _validationError;
    /// <summary>
    /// Null until the first probe returns; in that state registration counts as allowed, the
    /// minimum password length is 8 and no SSO button is shown.
    /// </summary>
    private LorrirexServerConfigResponse? _serverConfig;

    /// <summary>
    /// Sequence numbers are fixed per source position rather than per emitted element, which lets
    /// the renderer diff branches such as the register-only field correctly across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lorrirex-login");
        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "lorrirex-login-card");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "lorrirex-login-head");
        builder.AddMarkupContent(6, "<div class=\"lorrirex-login-logo\"><img src=\"logo.png\" alt=\"Lorrirex\"></div>\r\n            ");
        builder.OpenElement(7, "h1");
        builder.AddAttribute(8, "class", "lorrirex-login-title");
        builder.AddContent(9, _register ? "Create your account" : "Welcome back");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n            ");
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "lorrirex-login-sub");
        builder.AddContent(13, _register ? "Set up a new Lorrirex identity to get started." : "Sign in to continue to Lorrirex.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n\r\n        ");

        builder.OpenElement(15, "form");
        // Pairing the submit callback with preventDefault stops the browser's native form post, so
        // only SubmitAsync runs and the page does not reload.
        builder.AddAttribute(16, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitAsync));
        builder.AddEventPreventDefaultAttribute(17, "onsubmit", true);

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "lorrirex-login-field");
        // The input appears when the user chose to edit or no URL is known yet, for example when
        // the stored URL comes back empty.
        if (_editingServer || string.IsNullOrWhiteSpace(_serverUrl))
        {
            builder.AddMarkupContent(20, "<label class=\"lorrirex-login-label\">Server URL</label>\r\n                    ");
            builder.OpenElement(21, "input");
            builder.AddAttribute(22, "class", "lorrirex-input");
            builder.AddAttribute(23, "inputmode", "url");
            builder.AddAttribute(24, "placeholder", LorrirexClientDefaults.ServerUrl);
            builder.AddAttribute(25, "autofocus");
            // Leaving the field re-probes the server so the sign-in options match the URL just
            // typed.
            builder.AddAttribute(26, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, ProbeServerAsync));
            builder.AddAttribute(27, "value", BindConverter.FormatValue(_serverUrl));
            // Updating on oninput means _serverUrl can change while a probe is still awaiting,
            // which is why ProbeServerAsync checks for a stale reply.
            builder.AddAttribute(28, "oninput", EventCallback.Factory.CreateBinder(this, value => _serverUrl = value, _serverUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            // Only a warning is shown here; plain http URLs still submit normally.
            if (IsInsecureServerUrl)
            {
                builder.AddMarkupContent(29, "<div class=\"lorrirex-login-warn\">\r\n                            Plaintext http:// — usable on a local network you trust, but anyone else on it\r\n                            can read this traffic.\r\n                        </div>");
            }
        }
        else
        {
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "class", "lorrirex-server-row");
            builder.AddAttribute(33, "title", "Change server");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditServer));
            builder.AddMarkupContent(35, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><rect x=\"2\" y=\"2\" width=\"20\" height=\"8\" rx=\"2\"></rect><rect x=\"2\" y=\"14\" width=\"20\" height=\"8\" rx=\"2\"></rect><path d=\"M6 6h.01M6 18h.01\"></path></svg>\r\n                        ");
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "lorrirex-server-url");
            builder.AddContent(38, _serverUrl);
            builder.CloseElement();
            if (IsInsecureServerUrl)
            {
                builder.AddMarkupContent(39, "<span class=\"lorrirex-server-insecure\" title=\"Plaintext http:// — usable on a local network you trust, but anyone else on it can read this traffic.\">http</span>");
            }

            builder.AddMarkupContent(40, "<span class=\"lorrirex-server-edit\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M17 3a2.85 2.83 0 1 1 4 4L7.5 20.5 2 22l1.5-5.5Z\"></path></svg></span>");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(41, "\r\n\r\n            ");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "lorrirex-login-field");
        builder.AddMarkupContent(44, "<label class=\"lorrirex-login-label\">Username</label>\r\n                ");
        builder.OpenElement(45, "input");
        builder.AddAttribute(46, "class", "lorrirex-input");
        builder.AddAttribute(47, "autocomplete", "username");
        builder.AddAttribute(48, "value", BindConverter.FormatValue(_userName));
        builder.AddAttribute(49, "oninput", EventCallback.Factory.CreateBinder(this, value => _userName = value, _userName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (_register)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "lorrirex-login-field");
            builder.AddMarkupContent(52, "<label class=\"lorrirex-login-label\">Display name</label>\r\n                    ");
            builder.OpenElement(53, "input");
            builder.AddAttribute(54, "class", "lorrirex-input");
            builder.AddAttribute(55, "placeholder", "Shown to other people");
            builder.AddAttribute(56, "value", BindConverter.FormatValue(_displayName));
            builder.AddAttribute(57, "oninput", EventCallback.Factory.CreateBinder(this, value => _displayName = value, _displayName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "lorrirex-login-field");
        builder.AddMarkupContent(60, "<label class=\"lorrirex-login-label\">Password</label>\r\n                ");
        builder.OpenElement(61, "input");
        builder.AddAttribute(62, "type", "password");
        builder.AddAttribute(63, "class", "lorrirex-input");
        builder.AddAttribute(64, "autocomplete", _register ? "new-password" : "current-password");
        builder.AddAttribute(65, "value", BindConverter.FormatValue(_password));
        builder.AddAttribute(66, "oninput", EventCallback.Factory.CreateBinder(this, value => _password = value, _password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // A local validation message takes priority, so the service's ErrorMessage is shown only
        // when no local error is set.
        if (!string.IsNullOrWhiteSpace(_validationError))
        {
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "lorrirex-login-error");
            builder.AddContent(69, _validationError);
            builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(Chat.ErrorMessage))
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "lorrirex-login-error");
            builder.AddContent(72, Chat.ErrorMessage);
            builder.CloseElement();
        }

        builder.OpenElement(73, "button");
        builder.AddAttribute(74, "type", "submit");
        builder.AddAttribute(75, "class", "lorrirex-btn lorrirex-btn-accent lorrirex-btn-lg lorrirex-btn-block");
        builder.AddAttribute(76, "style", "margin-top:20px");
        builder.AddAttribute(77, "disabled", _isSubmitting);
        builder.AddContent(78, _isSubmitting ? "Please wait…" : _register ? "Create account" : "Sign in");
        builder.CloseElement();

        // The SSO button is offered only in sign-in mode and only after a probe reports SSO
        // enabled; a null config hides it.
        if (!_register && _serverConfig is { SsoEnabled: true })
        {
            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "type", "button");
            builder.AddAttribute(81, "class", "lorrirex-btn lorrirex-btn-outline lorrirex-btn-lg lorrirex-btn-block");
            builder.AddAttribute(82, "style", "margin-top:10px");
            builder.AddAttribute(83, "disabled", _isSubmitting);
            builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitSsoAsync));
            // Falls back to the label "SSO" when the server reports no provider name.
            builder.AddContent(85, _isSubmitting ? "Please wait…" : $"Sign in with {_serverConfig.SsoProvider ?? "SSO"}");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(86, "\r\n\r\n        ");

        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "lorrirex-login-switch");
        // Checked in order: register mode offers a way back, then the register link if allowed,
        // then a "full" notice when self-registration exists but is full, otherwise a closed
        // notice.
        if (_register)
        {
            builder.AddMarkupContent(89, "<span>Already have an account? </span>\r\n                ");
            builder.OpenElement(90, "button");
            builder.AddAttribute(91, "type", "button");
            builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(register: false)));
            builder.AddContent(93, "Sign in");
            builder.CloseElement();
        }
        else if (AllowsRegistration)
        {
            builder.AddMarkupContent(94, "<span>New to Lorrirex? </span>\r\n                ");
            builder.OpenElement(95, "button");
            builder.AddAttribute(96, "type", "button");
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(register: true)));
            builder.AddContent(98, "Register");
            builder.CloseElement();
        }
        else if (_serverConfig is { AllowSelfRegistration: true, RegistrationFull: true })
        {
            builder.AddMarkupContent(99, "<span class=\"lorrirex-login-closed\">This server is full for now. Please try again later.</span>");
        }
        else
        {
            builder.AddMarkupContent(100, "<span class=\"lorrirex-login-closed\">This server does not accept new accounts.</span>");
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void EditServer()
    {
        _editingServer = true;
    }

    /// <summary>
    /// With no config this yields true &amp;&amp; (null != true) = true; with AllowSelfRegistration
    /// true and RegistrationFull true it yields false.
    /// </summary>
    private bool AllowsRegistration =>
        (_serverConfig?.AllowSelfRegistration ?? true) && _serverConfig?.RegistrationFull != true;

    private int MinPasswordLength => _serverConfig?.MinPasswordLength ?? 8;

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the authenticated check, so even the redirect path relies on Dispose
        // to unsubscribe.
        Chat.StateChanged += OnChatStateChanged;
        if (Chat.IsAuthenticated)
        {
            Nav.NavigateTo("/", replace: false);
            return;
        }

        // The probe must wait for this URL, because ProbeServerAsync reads _serverUrl when it
        // starts.
        _serverUrl = await Chat.GetLoginServerUrlAsync();

        await ProbeServerAsync();
    }

    private async Task ProbeServerAsync()
    {
        var probed = _serverUrl;
        var config = await Chat.GetServerConfigAsync(probed);
        if (probed != _serverUrl)
        {
            // The URL this probed got replaced before the reply came back.
            return;
        }

        _serverConfig = config;
        // Registration mode is left when the newly probed server does not accept new accounts, so
        // a register form never targets a closed or full server.
        if (_register && (!config.AllowSelfRegistration || config.RegistrationFull))
        {
            _register = false;
        }

        StateHasChanged();
    }

    /// <summary>
    /// Plaintext http:// is deliberately allowed - a local-network-only
    /// server is a legitimately supported setup - so this only drives a
    /// visible warning, never a block.
    /// </summary>
    private bool IsInsecureServerUrl =>
        Uri.TryCreate(_serverUrl.Trim(), UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttp;

    public void Dispose()
    {
        Chat.StateChanged -= OnChatStateChanged;
    }

    /// <summary>
    /// Clears the validation message so a message from one mode does not carry over to the other.
    /// </summary>
    private void SetMode(bool register)
    {
        _register = register;
        _validationError = null;
    }

    private async Task SubmitAsync()
    {
        if (_isSubmitting)
        {
            return;
        }

        _validationError = null;
        // Whitespace-only values count as missing; the values that are sent are not trimmed.
        if (string.IsNullOrWhiteSpace(_userName) || string.IsNullOrWhiteSpace(_password))
        {
            _validationError = "Username and password are required.";
            return;
        }

        // Length is enforced only when registering. With the default of 8, a 7-character password
        // is rejected here, while sign-in passes any non-blank password to the server.
        if (_register && _password.Length < MinPasswordLength)
        {
            _validationError = $"Password must be at least {MinPasswordLength} characters.";
            return;
        }

        _isSubmitting = true;
        try
        {
            // A blank display name is sent as null, otherwise trimmed. On false the page stays,
            // and the service's ErrorMessage becomes the visible error on the next render.
            bool ok = await Chat.LoginAsync(_serverUrl, _userName, _password, _register, string.IsNullOrWhiteSpace(_displayName) ? null : _displayName.Trim());
            if (ok)
            {
                Nav.NavigateTo("/", replace: false);
            }
        }
        finally
        {
            // Runs even if the service call throws, so the buttons re-enable; the exception still
            // propagates.
            _isSubmitting = false;
        }
    }

    private async Task SubmitSsoAsync()
    {
        if (_isSubmitting)
        {
            return;
        }

        _validationError = null;
        // SSO sign-in needs only the server URL; username and password are ignored.
        if (string.IsNullOrWhiteSpace(_serverUrl))
        {
            _validationError = "Server URL is required for SSO sign-in.";
            return;
        }

        _isSubmitting = true;
        try
        {
            bool ok = await Chat.LoginWithSsoAsync(_serverUrl);
            if (ok)
            {
                Nav.NavigateTo("/", replace: false);
            }
        }
        finally
        {
            _isSubmitting = false;
        }
    }

    /// <summary>
    /// The event may be raised off the renderer's context, so InvokeAsync marshals the re-render;
    /// the returned task is discarded.
    /// </summary>
    private void OnChatStateChanged()
        => _ = InvokeAsync(StateHasChanged);
}
