/*
 * Shows Windows app notifications for conversations, mirrors the unread count into the tray icon
 * and window title, and brings the window forward on request. Registration with
 * AppNotificationManager happens lazily, the first time IsSupported, EnsurePermissionAsync or
 * ShowAsync needs it, and is tried only once; after a failure those calls quietly do nothing. Each
 * notification carries the conversation id as an argument, which OnNotificationInvoked hands to
 * Activated on a click, plus a hashed tag and a shared group, which ClearAsync uses to remove it.
 * Window work is queued onto the window's dispatcher, and most platform calls swallow their
 * exceptions.
 */
using Lorrirex.Client.Services;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using WinRT.Interop;

namespace Lorrirex.Client.Platforms.Windows;

/// <summary>
/// Windows notification bridge: app notifications for messages, an unread
/// count in the window title, and a taskbar flash while unfocused.
/// </summary>
public sealed class WindowsNotificationService : INotificationService
{
    private const string Group = "lorrirex";
    private const string ConversationIdArgument = "conversationId";
    /// <summary>
    /// Both flags are OR-ed together in Flash as the dwFlags of FLASHWINFO.
    /// </summary>
    private const uint FlashwTray = 0x2;
    private const uint FlashwTimerNoFg = 0xC;

    private bool _registered;
    /// <summary>
    /// Makes a failed Register sticky, so later calls return false without retrying or subscribing
    /// the handler again.
    /// </summary>
    private bool _registrationFailed;
    private readonly object _sync = new();

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    public event Action<string>? Activated;

    public bool IsSupported => EnsureRegistered();

    public Task<bool> EnsurePermissionAsync()
    {
        if (!EnsureRegistered())
        {
            return Task.FromResult(false);
        }

        try
        {
            return Task.FromResult(
                AppNotificationManager.Default.Setting == AppNotificationSetting.Enabled);
        }
        catch (Exception)
        {
            // If the setting cannot be read, permission is assumed granted, since registration
            // already succeeded.
            return Task.FromResult(true);
        }
    }

    public Task ShowAsync(string conversationId, string title, string body, string tag)
    {
        if (!EnsureRegistered())
        {
            return Task.CompletedTask;
        }

        try
        {
            var notification = new AppNotificationBuilder()
                .AddArgument(ConversationIdArgument, conversationId)
                .AddText(title)
                .AddText(body)
                .BuildNotification();

            // Tags are shortened to a fixed-length hash.
            notification.Tag = ShortTag(tag);
            // ClearAsync removes by the hash of the conversation id and of "call:" plus the id
            // within this group, so only notifications shown with one of those exact tag strings
            // are cleared per conversation.
            notification.Group = Group;
            notification.ExpiresOnReboot = true;

            AppNotificationManager.Default.Show(notification);
        }
        catch (Exception)
        {
            // Notifications are best-effort.
        }

        return Task.CompletedTask;
    }

    public async Task ClearAsync(string conversationId)
    {
        // Checks the flag without registering; if nothing was ever registered, there is nothing to
        // clear.
        if (!_registered)
        {
            return;
        }

        try
        {
            // A null id clears every notification of the app; otherwise the message tag and the
            // call tag for that conversation are both removed.
            if (conversationId is null)
            {
                await AppNotificationManager.Default.RemoveAllAsync();
            }
            else
            {
                await AppNotificationManager.Default.RemoveByTagAndGroupAsync(ShortTag(conversationId), Group);
                await AppNotificationManager.Default.RemoveByTagAndGroupAsync(ShortTag("call:" + conversationId), Group);
            }
        }
        catch (Exception)
        {
        }
    }

    public void SetUnreadBadge(int unread)
    {
        WindowsTrayIcon.SetUnread(unread);

        var window = WindowsWindowChrome.NativeWindow;
        if (window is null)
        {
            return;
        }

        window.DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                // For an unread count of 3 the title becomes "(3) Lorrirex"; zero or a negative
                // count restores the plain title.
                window.Title = unread > 0 ? $"({unread}) Lorrirex" : "Lorrirex";

                // Only pull attention while the app is genuinely away.
                if (unread > 0 && !AppActivity.IsActive)
                {
                    Flash(window);
                }
            }
            catch (Exception)
            {
            }
        });
    }

    public void ActivateApp()
    {
        // With the tray icon attached, showing the window is left to the tray code, and the
        // dispatcher path below is skipped.
        if (WindowsTrayIcon.IsAttached)
        {
            WindowsTrayIcon.ShowWindow();
            return;
        }

        var window = WindowsWindowChrome.NativeWindow;
        if (window is null)
        {
            return;
        }

        window.DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                // A minimised overlapped window is restored first; SetForegroundWindow then asks
                // the OS to bring its handle to the front.
                if (window.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter
                    { State: Microsoft.UI.Windowing.OverlappedPresenterState.Minimized } presenter)
                {
                    presenter.Restore();
                }

                window.Activate();
                SetForegroundWindow(WindowNative.GetWindowHandle(window));
            }
            catch (Exception)
            {
            }
        });
    }

    private bool EnsureRegistered()
    {
        // The lock keeps concurrent first calls from subscribing NotificationInvoked twice or
        // calling Register twice.
        lock (_sync)
        {
            if (_registered)
            {
                return true;
            }

            if (_registrationFailed)
            {
                return false;
            }

            try
            {
                var manager = AppNotificationManager.Default;
                // The handler is attached before Register; if Register throws, the subscription
                // remains, but _registrationFailed prevents any further attempt.
                manager.NotificationInvoked += OnNotificationInvoked;
                manager.Register();
                _registered = true;
                return true;
            }
            catch (Exception)
            {
                _registrationFailed = true;
                return false;
            }
        }
    }

    private void OnNotificationInvoked(
        AppNotificationManager sender,
        AppNotificationActivatedEventArgs args)
    {
        // Clicks on notifications that lack a non-empty conversation id are ignored.
        if (args.Arguments.TryGetValue(ConversationIdArgument, out var conversationId) &&
            !string.IsNullOrEmpty(conversationId))
        {
            Activated?.Invoke(conversationId);
        }
    }

    private static string ShortTag(string value)
    {
        // The value is hashed with SHA-256 and hex-encoded to 64 uppercase characters, then cut to
        // the first 16 and lowercased, so input of any length gives a 16-character tag and equal
        // inputs give equal tags.
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }

    private static void Flash(Window window)
    {
        // Flashes three times; a dwTimeout of zero leaves the flash rate to the system.
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = WindowNative.GetWindowHandle(window),
            dwFlags = FlashwTray | FlashwTimerNoFg,
            uCount = 3,
            dwTimeout = 0
        };
        FlashWindowEx(ref info);
    }

    /// <summary>
    /// Sequential layout keeps the field order of the native struct, and cbSize must carry its
    /// marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }
}
