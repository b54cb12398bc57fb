using System.Security.Cryptography;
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
    string? RefreshToken = null);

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
