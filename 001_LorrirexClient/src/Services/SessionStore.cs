using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace Lorrirex.Client.Services;

/// <summary>Everything the client persists about an authenticated session.</summary>
public sealed record LorrirexSessionData(
    string ServerUrl,
    string AccessToken,
    string UserId,
    string UserName,
    string DeviceId,
    string SigningKeyPkcs8,
    string? RefreshToken = null)
{
    /// <summary>The same session, bound to another device id.</summary>
    public LorrirexSessionData WithDeviceId(string deviceId) => this with { DeviceId = deviceId };
}

/// <summary>
/// Keeps the session in the platform's secure storage. Where that store is unavailable the session is
/// kept in the app preferences instead, and <see cref="StorageMode"/> says so. The last server used
/// is remembered past sign-out.
/// </summary>
public sealed class SecureSessionStorage : ISessionStorage
{
    private const string SessionKey = "lorrirex.session";
    private const string LastServerUrlKey = "lorrirex.lastServerUrl";

    public SessionStorageMode StorageMode { get; private set; } = SessionStorageMode.Secure;

    public async Task<LorrirexSessionData> LoadAsync()
    {
        string? json;
        try
        {
            json = await SecureStorage.Default.GetAsync(SessionKey).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            StorageMode = SessionStorageMode.PlaintextFallback;
            json = Preferences.Default.Get<string?>(SessionKey, null);
        }

        try
        {
            // A missing or unreadable session reads as signed out.
            return string.IsNullOrEmpty(json) ? null! : JsonSerializer.Deserialize<LorrirexSessionData>(json)!;
        }
        catch (JsonException)
        {
            return null!;
        }
    }

    public Task<string?> LoadLastServerUrlAsync() =>
        Task.FromResult(Preferences.Default.Get<string?>(LastServerUrlKey, null));

    public async Task SaveAsync(LorrirexSessionData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var json = JsonSerializer.Serialize(data);
        try
        {
            await SecureStorage.Default.SetAsync(SessionKey, json).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            StorageMode = SessionStorageMode.PlaintextFallback;
            try
            {
                Preferences.Default.Set(SessionKey, json);
            }
            catch (Exception fallbackException) when (fallbackException is not OutOfMemoryException)
            {
                throw new SessionStorageException("The session could not be saved on this device.", fallbackException);
            }
        }

        Preferences.Default.Set(LastServerUrlKey, data.ServerUrl);
    }

    public Task ClearAsync()
    {
        try
        {
            SecureStorage.Default.Remove(SessionKey);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The fallback copy below is what remains.
        }

        Preferences.Default.Remove(SessionKey);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Signals that session data could not be read or written.
/// </summary>
public sealed class SessionStorageException : Exception
{
    public SessionStorageException(string message) : base(message)
    {
    }

    public SessionStorageException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
