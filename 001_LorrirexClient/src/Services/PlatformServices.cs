/*
 * Declares the contracts the client needs from its host platform: session storage, browser-based
 * single sign-on, self-update, and window controls, plus the update feed address and the storage
 * mode values.
 */
namespace Lorrirex.Client.Services;

public static class ClientUpdateFeed
{
    public const string Url = "https://updates.example/win";
}

public interface ISessionStorage
{
    SessionStorageMode StorageMode { get; }
    Task<LorrirexSessionData> LoadAsync();
    Task<string?> LoadLastServerUrlAsync();
    Task SaveAsync(LorrirexSessionData data);
    Task ClearAsync();
}

public interface ISsoBrowserAuthenticator
{
    Task<SsoBrowserResult> AuthenticateAsync(
        Func<string, Uri> createStartUri,
        CancellationToken cancellationToken = default);
}

public interface IUpdateService
{
    bool SupportsSelfUpdate { get; }
    string CurrentVersion { get; }
    ValueTask<UpdateStatus> CheckAsync(CancellationToken cancellationToken = default);
    ValueTask<bool> ApplyUpdateAndRestartAsync(CancellationToken cancellationToken = default);
}

public interface IWindowChrome
{
    bool IsSupported { get; }
    void Minimize();
    void ToggleMaximize();
    void Close();
    void BeginDrag();
}

/// <summary>
/// Reported by ISessionStorage.StorageMode. The explicit numbers keep each name tied to a fixed
/// integer.
/// </summary>
public enum SessionStorageMode
{
    Secure = 0,
    PlaintextFallback = 1,
}
