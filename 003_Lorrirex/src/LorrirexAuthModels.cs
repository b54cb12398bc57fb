/*
 * Records for the data exchanged in password registration, password login and external identity
 * sign-in, plus the session issued in return; each request can optionally name or bind a device.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;

namespace Lorrirex;

public sealed record LorrirexRegisterRequest(
    string UserName,
    string DisplayName,
    string Password,
    string? DeviceName = null,
    string? DevicePublicKey = null);

public sealed record LorrirexLoginRequest(
    string UserName,
    string Password,
    string? DeviceId = null,
    string? DeviceName = null,
    string? DevicePublicKey = null);

public sealed record LorrirexAuthResponse(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    LorrirexUser User,
    LorrirexDevice Device)
{
    /// <summary>
    /// Init-only properties sit outside the positional parameters, so a response can be built
    /// without them, and they stay null unless set.
    /// </summary>
    public string? RefreshToken { get; init; }

    public string? SessionId { get; init; }
}

/// <summary>
/// Describes an identity already confirmed by an outside provider, keyed by issuer and subject,
/// with optional profile and device details.
/// </summary>
public sealed record LorrirexExternalLoginRequest(
    string Issuer,
    string Subject,
    string? Email = null,
    string? DisplayName = null,
    string? PreferredUserName = null,
    bool? IsAdmin = null,
    string? DeviceId = null,
    string? DeviceName = null,
    string? DevicePublicKey = null);

public sealed record LorrirexOidcConfigResponse(
    bool Enabled,
    string? Provider);
