/*
 * Defines a platform notification contract, a do-nothing implementation of it, preference-backed
 * on/off switches and a coordinator that connects them to the chat service. The coordinator
 * subscribes to the chat's message, call and state events and to the service's Activated event in
 * its constructor, and unsubscribes in Dispose. For each message or call it chooses between a
 * system notification and the in-app SoundRequested ping, based on AppActivity.IsActive, platform
 * support and the settings. A click on a notification comes back through Activated and selects
 * that conversation.
 */
namespace Lorrirex.Client.Services;

/// <summary>
/// Platform local-notification surface for the shared Razor UI.
/// </summary>
public interface INotificationService
{
    bool IsSupported { get; }

    event Action<string>? Activated;

    Task<bool> EnsurePermissionAsync();

    Task ShowAsync(string conversationId, string title, string body, string tag);

    Task ClearAsync(string conversationId);

    void SetUnreadBadge(int unread);

    void ActivateApp();
}

/// <summary>Notification service for platforms without local notifications.</summary>
public sealed class NullNotificationService : INotificationService
{
    public bool IsSupported => false;

    /// <summary>
    /// The accessors discard handlers, so Activated never fires and subscribers are not referenced.
    /// </summary>
    public event Action<string>? Activated
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Always false, so callers treat permission as denied.
    /// </summary>
    public Task<bool> EnsurePermissionAsync() => Task.FromResult(false);

    public Task ShowAsync(string conversationId, string title, string body, string tag) => Task.CompletedTask;

    public Task ClearAsync(string conversationId) => Task.CompletedTask;

    public void SetUnreadBadge(int unread)
    {
    }

    public void ActivateApp()
    {
    }
}

/// <summary>The user's notification preferences, kept in the app preferences.</summary>
public sealed class NotificationSettings
{
    private const string EnabledKey = "lorrirex.notifications.enabled";
    private const string SoundKey = "lorrirex.notifications.sound";

    /// <summary>Notify about new messages (on by default).</summary>
    public bool Enabled
    {
        get => Read(EnabledKey);
        set => Write(EnabledKey, value);
    }

    /// <summary>Play a sound with a notification (on by default).</summary>
    public bool Sound
    {
        get => Read(SoundKey);
        set => Write(SoundKey, value);
    }

    public event Action? Changed;

    /// <summary>
    /// A missing key and any Preferences failure both read as true, so both settings default to on.
    /// </summary>
    private static bool Read(string key)
    {
        try
        {
            return Microsoft.Maui.Storage.Preferences.Default.Get(key, true);
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Changed fires whether or not the value was stored.
    /// </summary>
    private void Write(string key, bool value)
    {
        try
        {
            Microsoft.Maui.Storage.Preferences.Default.Set(key, value);
        }
        catch (Exception)
        {
        }

        Changed?.Invoke();
    }
}

/// <summary>
/// Turns new messages and incoming calls into notifications: a system notification while the app is
/// in the background, a soft ping while it is open on another conversation. Keeps the unread badge
/// and opens the conversation a notification was clicked in.
/// </summary>
public sealed class NotificationCoordinator : IDisposable
{
    private readonly LorrirexChatService _chat;
    private readonly INotificationService _notifications;
    private readonly NotificationSettings _settings;

    public NotificationCoordinator(LorrirexChatService chat, INotificationService notifications, NotificationSettings settings)
    {
        _chat = chat;
        _notifications = notifications;
        _settings = settings;
        // The chat service keeps delegates to this instance until Dispose removes them.
        _chat.MessageArrived += OnMessageArrived;
        _chat.IncomingCall += OnIncomingCall;
        _chat.StateChanged += OnStateChanged;
        _notifications.Activated += OnActivated;
    }

    /// <summary>The in-app ping, for the UI to play.</summary>
    public event Action? SoundRequested;

    public bool SystemNotificationsSupported => _notifications.IsSupported;

    /// <summary>
    /// When notifications are disabled, no permission request is made.
    /// </summary>
    public Task EnsurePermissionAsync() => _settings.Enabled ? _notifications.EnsurePermissionAsync() : Task.CompletedTask;

    public async Task SendTestAsync()
    {
        if (_notifications.IsSupported && await _notifications.EnsurePermissionAsync())
        {
            // The empty conversation id means a click on the test notification only brings the app
            // forward, since OnActivated selects nothing for an empty id.
            await _notifications.ShowAsync(string.Empty, "Lorrirex", "Notifications are working.", "test");
        }

        if (_settings.Sound)
        {
            SoundRequested?.Invoke();
        }
    }

    private void OnMessageArrived(MessageNotice notice)
    {
        if (!_settings.Enabled)
        {
            return;
        }

        // System notifications appear only in the background on a supported platform. In the
        // foreground, or in the background without support, only the ping can play.
        if (!AppActivity.IsActive && _notifications.IsSupported)
        {
            // A direct message is titled with the sender's name alone; otherwise the title reads
            // "<sender> in <conversation title>".
            var title = notice.IsDirect ? notice.SenderName : $"{notice.SenderName} in {notice.ConversationTitle}";
            // Not awaited, so the event handler returns before the platform finishes. The message
            // id serves as the tag.
            _ = _notifications.ShowAsync(notice.ConversationId, title, notice.Preview, notice.MessageId);
        }
        else if (_settings.Sound && !string.Equals(notice.ConversationId, _chat.ActiveConversationId, StringComparison.Ordinal))
        {
            // No ping for the conversation already open.
            SoundRequested?.Invoke();
        }
    }

    private void OnIncomingCall(CallNotice notice)
    {
        if (!_settings.Enabled)
        {
            return;
        }

        if (!AppActivity.IsActive && _notifications.IsSupported)
        {
            // The tag is "call:" plus the conversation id, so calls in the same conversation share
            // a tag.
            _ = _notifications.ShowAsync(notice.ConversationId, notice.CallerName, notice.Video ? "Incoming video call" : "Incoming call", "call:" + notice.ConversationId);
        }
        else if (_settings.Sound)
        {
            // Unlike messages, calls ping even when their conversation is the active one.
            SoundRequested?.Invoke();
        }
    }

    /// <summary>
    /// The badge is reset to the chat's UnreadTotal on every state change.
    /// </summary>
    private void OnStateChanged() => _notifications.SetUnreadBadge(_chat.UnreadTotal);

    private void OnActivated(string conversationId)
    {
        if (!string.IsNullOrEmpty(conversationId))
        {
            // Selection happens only for a non-empty id; the app is brought forward either way.
            _chat.SelectConversation(conversationId);
        }

        _notifications.ActivateApp();
    }

    public void Dispose()
    {
        _chat.MessageArrived -= OnMessageArrived;
        _chat.IncomingCall -= OnIncomingCall;
        _chat.StateChanged -= OnStateChanged;
        _notifications.Activated -= OnActivated;
    }
}
