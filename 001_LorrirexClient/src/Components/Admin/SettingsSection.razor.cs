/*
 * Edits the server-wide creation policies, self-registration switch and sign-up caps as a local
 * form, then sends only the differences. LoadAsync fetches the admin overview and copies its saved
 * settings into the form fields. Each edit only changes those fields. BuildPatch compares them
 * with the saved copy, and that comparison drives both the Save button's enabled state and what
 * SaveAsync sends. After a successful save the overview is loaded again, so the saved copy and the
 * form match the server and the button disables. Values pinned by the server operator are shown
 * read-only instead of as inputs.
 */
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lorrirex.Client.Components.Admin;

/// <summary>
/// The two creation switches and the capacity guards. Nothing is written until the button is
/// pressed, so the page can never disagree with what was last saved.
/// </summary>
public class SettingsSection : ComponentBase
{
    [Inject] private LorrirexChatService Chat { get; set; } = null!;
    [Inject] private AdminApi Admin { get; set; } = null!;

    /// <summary>
    /// Last overview fetched from the server. It stays null until the first successful load, and
    /// Saved dereferences it without a check.
    /// </summary>
    private LorrirexAdminOverview? _overview;
    private string? _error;
    private bool _saving;
    private string? _status;
    private bool _statusIsError;

    private CreationPolicy _channels;
    private CreationPolicy _groups;
    private bool _openRegistration;
    /// <summary>
    /// Cap fields hold raw text so half-typed or invalid input survives re-renders; ParseCap turns
    /// it into a number only when needed.
    /// </summary>
    private string _maxAccounts = string.Empty;
    private string _maxPerDay = string.Empty;

    /// <summary>
    /// Only valid once _overview is set. HasChanges checks for null first, and rendering stops
    /// early while it is null.
    /// </summary>
    private LorrirexGlobalSettings Saved => _overview!.Settings;

    /// <summary>Only what changed is sent, so an unsaved edit elsewhere is never overwritten.</summary>
    private bool HasChanges => _overview is not null && BuildPatch() is not null;

    protected override Task OnInitializedAsync() => LoadAsync();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"lorrirex-admin-head\"><div><h1>Settings</h1>\r\n        <p>Who may create conversations, and who may sign up.</p></div></div>\r\n\r\n");
        if (_error is not null)
        {
            builder.OpenElement(1, "p");
            builder.AddAttribute(2, "class", "lorrirex-admin-error");
            builder.AddContent(3, _error);
            builder.CloseElement();
        }
        // Nothing can be edited before the first successful load.
        if (_overview is null)
        {
            if (_error is null)
            {
                builder.AddMarkupContent(4, "<p class=\"lorrirex-admin-note\">Loading…</p>");
            }
            return;
        }

        var registration = _overview.Registration;
        builder.AddMarkupContent(5, "<h2>Creating conversations</h2>\r\n        ");
        // Each tuple carries the field's current value and a setter, so one loop body renders both
        // selects and writes back to the right field.
        foreach (var (label, hint, policy, set) in new (string, string, CreationPolicy, Action<CreationPolicy>)[]
        {
            ("Channels", "Who may start a channel.", _channels, value => _channels = value),
            ("Groups", "Who may start a group.", _groups, value => _groups = value),
        })
        {
            builder.OpenElement(6, "label");
            builder.AddAttribute(7, "class", "lorrirex-admin-row");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "lorrirex-admin-row-label");
            builder.AddContent(10, label);
            builder.AddMarkupContent(11, " ");
            builder.OpenElement(12, "small");
            builder.AddContent(13, hint);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(14, "select");
            builder.AddAttribute(15, "class", "lorrirex-input");
            builder.AddAttribute(16, "style", "width:160px");
            builder.AddAttribute(17, "value", policy.ToString());
            // Like the cap fields, a choice only changes the form; SaveAsync sends it.
            builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
                this, args => set(Enum.Parse<CreationPolicy>(args.Value?.ToString() ?? nameof(CreationPolicy.Everyone)))));
            builder.OpenElement(19, "option");
            builder.AddAttribute(20, "value", nameof(CreationPolicy.Everyone));
            builder.AddContent(21, "Everyone");
            builder.CloseElement();
            builder.OpenElement(22, "option");
            builder.AddAttribute(23, "value", nameof(CreationPolicy.AdminsOnly));
            builder.AddContent(24, "Admins only");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(25, "<h2>Registration</h2>\r\n        ");
        builder.OpenElement(26, "label");
        builder.AddAttribute(27, "class", "lorrirex-admin-row");
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "lorrirex-admin-row-label");
        builder.AddContent(30, "Open registration");
        builder.AddMarkupContent(31, " ");
        builder.OpenElement(32, "small");
        builder.AddContent(33, "Anyone who can reach the server may create an account.");
        // OpenPinned being non-null means the operator fixed the value, so the checkbox is
        // disabled below and this note explains why.
        builder.AddContent(34, registration.OpenPinned is null ? "" : " Pinned by the server operator.");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(35, "input");
        builder.AddAttribute(36, "type", "checkbox");
        builder.AddAttribute(37, "checked", _openRegistration);
        builder.AddAttribute(38, "disabled", registration.OpenPinned is not null);
        // A checkbox change carries a bool, so anything other than true, including null, reads as
        // unchecked.
        builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => _openRegistration = args.Value is true));
        builder.CloseElement();
        builder.CloseElement();
        // Both caps share CapRow; the getter and setter pairs route each row to its own text
        // field.
        builder.AddContent(40, CapRow("Most accounts", "Sign-ups stop at this many accounts.", registration.Status.Accounts,
            registration.PinnedMaxAccounts, () => _maxAccounts, value => _maxAccounts = value));
        builder.AddContent(41, CapRow("Sign-ups per day", "Counted per UTC day.", registration.Status.RegisteredToday,
            registration.PinnedMaxPerDay, () => _maxPerDay, value => _maxPerDay = value));

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "style", "display:flex;align-items:center;gap:12px;margin-top:16px");
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "class", "lorrirex-btn lorrirex-btn-accent");
        // Enabled only when the form differs from the saved settings. Invalid cap text still
        // counts as a change, and SaveAsync catches it.
        builder.AddAttribute(46, "disabled", _saving || !HasChanges);
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(48, _saving ? "Saving…" : "Save changes");
        builder.CloseElement();
        if (_status is not null)
        {
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "style", "font-size:13px;color:" + (_statusIsError ? "var(--danger)" : "var(--text-3)"));
            builder.AddContent(51, _status);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Also overwrites any unsaved edits with the server's values. A saved cap of null becomes an
    /// empty field. On failure _overview keeps its previous value, so on first load the page shows
    /// the error and nothing to edit.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            _overview = await Admin.CallAsync(api => api.GetAdminOverviewAsync());
            _channels = Saved.ChannelCreation;
            _groups = Saved.GroupCreation;
            _openRegistration = Saved.AllowSelfRegistration;
            _maxAccounts = Saved.MaxAccounts?.ToString() ?? string.Empty;
            _maxPerDay = Saved.MaxRegistrationsPerDay?.ToString() ?? string.Empty;
            _error = null;
        }
        catch (HttpRequestException ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// Each field is null when it matches the saved value and carries the new value otherwise. For
    /// caps, an empty or invalid field differs from a saved number and is sent as 0: saved 50 with
    /// field "" gives 0, while field " 50 " parses to 50 and gives null. If every field is null,
    /// null is returned, which means nothing to save.
    /// </summary>
    private LorrirexGlobalSettingsPatch? BuildPatch()
    {
        var accounts = ParseCap(_maxAccounts);
        var day = ParseCap(_maxPerDay);
        var patch = new LorrirexGlobalSettingsPatch(
            _channels == Saved.ChannelCreation ? null : _channels,
            _groups == Saved.GroupCreation ? null : _groups,
            _openRegistration == Saved.AllowSelfRegistration ? null : _openRegistration,
            accounts == Saved.MaxAccounts ? null : accounts ?? 0,
            day == Saved.MaxRegistrationsPerDay ? null : day ?? 0);
        return patch == new LorrirexGlobalSettingsPatch(null, null, null, null, null) ? null : patch;
    }

    private async Task SaveAsync()
    {
        // The patch is built before validation, but invalid cap text would be sent as 0, so the
        // check below must run before anything is sent.
        var patch = BuildPatch();
        if (patch is null) return;
        // Only text that is non-blank yet unparseable is rejected: "abc", "0" or "-3" stop the
        // save, while "" means no limit.
        if (!string.IsNullOrWhiteSpace(_maxAccounts) && ParseCap(_maxAccounts) is null
            || !string.IsNullOrWhiteSpace(_maxPerDay) && ParseCap(_maxPerDay) is null)
        {
            _status = "A limit is a whole number above zero, or empty for none.";
            _statusIsError = true;
            return;
        }
        _saving = true;
        _status = null;
        try
        {
            var updated = await Admin.CallAsync(api => api.PatchGlobalSettingsAsync(patch));
            // The returned settings are pushed into the chat service, and the overview is then
            // reloaded. A failed reload sets _error from inside LoadAsync, yet this status still
            // reads "Saved.".
            Chat.ApplyGlobalSettings(updated);
            await LoadAsync();
            _status = "Saved.";
            _statusIsError = false;
        }
        catch (LorrirexReauthRequiredException)
        {
            _status = "Not saved: confirming it's you was cancelled.";
            _statusIsError = true;
        }
        catch (HttpRequestException ex)
        {
            _status = ex.Message;
            _statusIsError = true;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Returns a positive whole number or null. "  12 " gives 12. "0", "-1", "abc", empty and
    /// values too large for int all give null.
    /// </summary>
    private static int? ParseCap(string? text)
        => int.TryParse(text?.Trim(), out var value) && value > 0 ? value : null;

    /// <summary>
    /// The pinned value replaces the input, so an operator-fixed cap cannot be edited here. The
    /// used count is formatted with the current culture's digit grouping, for example 1234 as
    /// "1,234".
    /// </summary>
    private RenderFragment CapRow(
        string label,
        string hint,
        int used,
        int? pinned,
        Func<string> get,
        Action<string> set) => builder =>
        {
            builder.OpenElement(90, "label");
            builder.AddAttribute(91, "class", "lorrirex-admin-row");
            builder.OpenElement(92, "span");
            builder.AddAttribute(93, "class", "lorrirex-admin-row-label");
            builder.AddContent(94, label);
            builder.AddMarkupContent(95, " ");
            builder.OpenElement(96, "small");
            builder.AddContent(97, hint);
            builder.AddContent(98, " Now ");
            builder.AddContent(99, used.ToString("N0"));
            builder.AddContent(100, ".");
            builder.AddContent(101, pinned is null ? "" : $" Pinned at {pinned:N0} by the server operator.");
            builder.CloseElement();
            builder.CloseElement();
            if (pinned is not null)
            {
                builder.OpenElement(102, "span");
                builder.AddContent(103, pinned.Value.ToString("N0"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(104, "input");
                builder.AddAttribute(105, "class", "lorrirex-input");
                builder.AddAttribute(106, "style", "width:130px");
                builder.AddAttribute(107, "inputmode", "numeric");
                builder.AddAttribute(108, "placeholder", "No limit");
                builder.AddAttribute(109, "value", get());
                // Only updates the text field. Nothing is sent until SaveAsync.
                builder.AddAttribute(110, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(
                    this, args => set(args.Value?.ToString() ?? string.Empty)));
                builder.CloseElement();
            }
            builder.CloseElement();
        };
}
