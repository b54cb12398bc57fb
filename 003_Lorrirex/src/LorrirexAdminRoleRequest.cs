using System.Text.Json.Serialization;

namespace Lorrirex;

/// <summary>Body for PUT /api/account/users/{userId}/role.</summary>
public sealed record LorrirexAdminRoleRequest(
    [property: JsonPropertyName("role")] string Role);
