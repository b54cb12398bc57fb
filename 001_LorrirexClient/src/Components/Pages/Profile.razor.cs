/*
 * Code-behind for the signed-in user's profile page. It edits the display name, uploads or removes
 * the avatar, changes the password, lists and revokes signed-in sessions, and sends a test
 * notification. Each action sets its status fields, calls the chat service, and then turns the
 * service's error message into a local hint or clears it. Only the avatar and password handlers
 * check `_busy`, so they cannot start while another action holds it. The page subscribes to chat
 * and notification change events on init and unsubscribes in Dispose, so it re-renders when that
 * shared state changes.
 */
using Lorrirex.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace Lorrirex.Client.Components.Pages;

/// <summary>Your own account: display name and picture.</summary>
public partial class Profile : IDisposable
{
    /// <summary>
    /// Equals 5,242,880 bytes. It is used both for the up-front size check and as the cap on the
    /// browser read stream.
    /// </summary>
    private const long MaxAvatarBytes = 5 * 1024 * 1024;

    [Inject] private IWindowChrome Chrome { get; set; } = default!;
    [Inject] private NotificationCoordinator Notifier { get; set; } = default!;
    [Inject] private NotificationSettings Notifications { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private LorrirexChatService Chat { get; set; } = default!;

    private string _displayName = "";
    private string _currentPassword = "";
    private string _newPassword = "";
    private string _confirmPassword = "";
    private bool _busy;
    private bool _isUploading;
    private bool _saved;
    private string? _passwordError;
    private string? _passwordChanged;
    private IReadOnlyList<LorrirexSessionInfo>? _sessions;
    private string? _sessionInFlight;
    private string? _sessionHint;
    private string? _notificationHint;

    protected override async Task OnInitializedAsync()
    {
        // Both events share one handler, and Dispose removes both subscriptions.
        Chat.StateChanged += OnChatStateChanged;
        Notifications.Changed += OnChatStateChanged;
        // With no user the name starts empty, which keeps CanSave false.
        _displayName = Chat.CurrentUser?.DisplayName ?? "";
        if (Chat.CurrentUser is not null)
        {
            // When no user is signed in, `_sessions` stays null.
            _sessions = await Chat.ListSessionsAsync();
        }
    }

    /// <summary>
    /// Buckets the elapsed time with truncation: 90 seconds gives "just now", 59.9 minutes gives
    /// "59 min ago", and 5 h 40 min gives "5 h ago". A day or more gives a local date. A future
    /// timestamp yields a negative span and also gives "just now".
    /// </summary>
    private static string DescribeLastSeen(DateTimeOffset lastSeen)
    {
        var span = DateTimeOffset.UtcNow - lastSeen;
        if (span.TotalMinutes < 2)
        {
            return "just now";
        }

        if (span.TotalHours < 1)
        {
            return $"{(int)span.TotalMinutes} min ago";
        }

        if (span.TotalDays < 1)
        {
            return $"{(int)span.TotalHours} h ago";
        }

        return lastSeen.ToLocalTime().ToString("d MMM yyyy");
    }

    private async Task TestNotificationAsync()
    {
        _notificationHint = null;
        try
        {
            await Notifier.SendTestAsync();
            // The hint is picked only after the send succeeds, depending on whether the platform
            // has system notifications.
            _notificationHint = Notifier.SystemNotificationsSupported
                ? "Sent. If nothing appeared, check the system's notification settings for Lorrirex."
                : "This platform has no system notifications; the in-app ping played if sound is on.";
        }
        catch (Exception ex)
        {
            _notificationHint = "Could not send a test notification. " + ex.Message;
        }
    }

    private async Task RevokeSessionAsync(string sessionId)
    {
        // Marks which session row is pending until the finally block resets it.
        _sessionInFlight = sessionId;
        _sessionHint = null;
        try
        {
            var ok = await Chat.RevokeSessionAsync(sessionId);
            // The service error is read before ClearError so the message survives as this page's
            // hint.
            _sessionHint = ok ? "That device was signed out." : Chat.ErrorMessage ?? "That device could not be signed out.";
            Chat.ClearError();
            // The list is reloaded whether or not the revoke succeeded.
            _sessions = await Chat.ListSessionsAsync();
        }
        finally
        {
            _sessionInFlight = null;
        }
    }

    private async Task RevokeOthersAsync()
    {
        _busy = true;
        _sessionHint = null;
        try
        {
            var count = await Chat.RevokeOtherSessionsAsync();
            // A null count means failure. Otherwise the count picks the wording, for example 3
            // gives "3 other devices were signed out."
            _sessionHint = count switch
            {
                null => Chat.ErrorMessage ?? "The other devices could not be signed out.",
                0 => "No other devices were signed in.",
                1 => "One other device was signed out.",
                _ => $"{count} other devices were signed out.",
            };
            Chat.ClearError();
            _sessions = await Chat.ListSessionsAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Requires a non-blank name whose trimmed form differs ordinally from the current one, so " x
    /// " against "x" cannot be saved.
    /// </summary>
    private bool CanSave
        => !string.IsNullOrWhiteSpace(_displayName)
           && !string.Equals(_displayName.Trim(), Chat.CurrentUser?.DisplayName, StringComparison.Ordinal);

    private async Task HandleAvatarSelectedAsync(InputFileChangeEventArgs args)
    {
        // Ignores an empty selection or a pick made while another action is running.
        if (args.FileCount == 0 || _busy)
        {
            return;
        }

        var file = args.File;
        if (file.Size > MaxAvatarBytes)
        {
            // Size is shown in whole MiB, truncated, so a 7.5 MiB file reports "7 MB".
            Chat.ReportClientError($"{file.Name} is too large ({file.Size / (1024 * 1024)} MB). The limit is 5 MB.");
            return;
        }

        _busy = true;
        _isUploading = true;
        _saved = false;
        Chat.ClearError();
        try
        {
            // The buffer is pre-sized to the file, and the int cast cannot overflow because the
            // size is at most 5 MiB here.
            using var buffer = new MemoryStream((int)file.Size);
            // The read stream is limited to the same maximum and is disposed before the upload
            // starts.
            await using (var source = file.OpenReadStream(MaxAvatarBytes))
            {
                await source.CopyToAsync(buffer);
            }

            // Rewinds the buffer so the upload reads it from the start.
            buffer.Position = 0;
            await Chat.UploadAvatarAsync(
                buffer,
                file.Name,
                string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType);
        }
        catch (Exception ex)
        {
            // Catches failures from both reading and uploading, and reports them through the chat
            // service.
            Chat.ReportClientError($"Could not read {file.Name}. {ex.Message}");
        }
        finally
        {
            _busy = false;
            _isUploading = false;
        }

        // Re-renders once the busy flags are reset.
        await InvokeAsync(StateHasChanged);
    }

    private async Task RemoveAvatarAsync()
    {
        _busy = true;
        _saved = false;
        Chat.ClearError();
        try
        {
            await Chat.RemoveAvatarAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _saved = false;
        Chat.ClearError();
        try
        {
            // `_saved` holds whatever the service returns.
            _saved = await Chat.UpdateProfileAsync(_displayName.Trim());
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Needs non-empty current and new passwords and an exact ordinal match between the new
    /// password and its confirmation.
    /// </summary>
    private bool CanChangePassword
        => !string.IsNullOrEmpty(_currentPassword)
           && !string.IsNullOrEmpty(_newPassword)
           && string.Equals(_newPassword, _confirmPassword, StringComparison.Ordinal);

    /// <summary>Verifies the current password and replaces it with the new one.</summary>
    private async Task ChangePasswordAsync()
    {
        if (_busy || !CanChangePassword)
        {
            return;
        }

        // Rejected locally, without a service call.
        if (string.Equals(_newPassword, _currentPassword, StringComparison.Ordinal))
        {
            _passwordError = "The new password must be different from the current one.";
            return;
        }

        _busy = true;
        _passwordError = null;
        _passwordChanged = null;
        try
        {
            // A null result means the change failed. Otherwise it is the number of other devices
            // signed out.
            var signedOut = await Chat.ChangePasswordAsync(_currentPassword, _newPassword);
            if (signedOut is null)
            {
                _passwordError = Chat.ErrorMessage ?? "The password was not changed.";
                Chat.ClearError();
                return;
            }

            // The fields are cleared only on success, so a failed attempt keeps what the user
            // typed.
            _currentPassword = _newPassword = _confirmPassword = "";
            _passwordChanged = signedOut switch
            {
                0 => "Password changed.",
                1 => "Password changed. One other device was signed out.",
                _ => $"Password changed. {signedOut} other devices were signed out.",
            };
        }
        finally
        {
            _busy = false;
        }
    }

    private void GoBack()
        => Nav.NavigateTo("/");

    /// <summary>
    /// InvokeAsync moves the re-render onto the component's dispatcher, and the returned task is
    /// not awaited.
    /// </summary>
    private void OnChatStateChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Chat.StateChanged -= OnChatStateChanged;
        Notifications.Changed -= OnChatStateChanged;
    }
}
