using System;
using System.Text.Json.Serialization;

namespace Lorrirex;

/// <summary>Persisted form of a user&apos;s password credential.</summary>
public sealed record LorrirexCredentialRecord(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("passwordHashBase64")] string PasswordHashBase64,
    [property: JsonPropertyName("saltBase64")] string SaltBase64,
    [property: JsonPropertyName("iterations")] int Iterations);

/// <summary>Persisted form of an issued session token.</summary>
public sealed record LorrirexTokenRecord(
    [property: JsonPropertyName("tokenHashBase64")] string TokenHashBase64,
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("issuedAt")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);
