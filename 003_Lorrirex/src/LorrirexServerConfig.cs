using System.Text.Json.Serialization;

namespace Lorrirex;

/// <summary>Response body for GET /api/config.</summary>
public sealed record LorrirexServerConfigResponse(
    [property: JsonPropertyName("allowSelfRegistration")] bool AllowSelfRegistration,
    [property: JsonPropertyName("ssoEnabled")] bool SsoEnabled,
    [property: JsonPropertyName("ssoProvider")] string? SsoProvider,
    [property: JsonPropertyName("minPasswordLength")] int MinPasswordLength = 8,
    [property: JsonPropertyName("registrationFull")] bool RegistrationFull = false);

/// <summary>Body for POST /api/auth/oidc/exchange.</summary>
public sealed record LorrirexOidcExchangeRequest(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("deviceId")] string? DeviceId = null,
    [property: JsonPropertyName("deviceName")] string? DeviceName = null,
    [property: JsonPropertyName("devicePublicKey")] string? DevicePublicKey = null,
    [property: JsonPropertyName("codeVerifier")] string? CodeVerifier = null);
