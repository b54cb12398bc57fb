namespace Lorrirex.Client.Services;

/// <summary>
/// Platform local-notification surface for the shared Razor UI.
/// </summary>
public interface INotificationService
{
    bool IsSupported { get; }

    /// <summary>
    /// Raised with a conversation id when the user activates a notification.
    /// </summary>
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
    /// Handlers are discarded, so Activated never fires on this platform.
    /// </summary>
    public event Action<string>? Activated
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Permission is always reported as denied because nothing can be shown.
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
