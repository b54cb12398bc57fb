using System.Collections.Generic;

namespace Lorrirex;

/// <summary>
/// A client device registered by a user.
/// Deployment metadata lives in Metadata.
/// </summary>
public sealed record LorrirexDevice
{
    /// <summary>Stable device id.</summary>
    public required string Id { get; init; }

    /// <summary>Owning local user id.</summary>
    public required string UserId { get; init; }

    /// <summary>Human-readable device name.</summary>
    public string? DisplayName { get; init; }

    /// <summary>Optional device public key.</summary>
    public string? PublicKey { get; init; }

    /// <summary>Whether this device is trusted.</summary>
    public bool IsTrusted { get; init; } = true;

    /// <summary>UTC registration time.</summary>
    public DateTimeOffset RegisteredAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Most recent UTC seen time.</summary>
    public DateTimeOffset? LastSeenAt { get; init; }

    /// <summary>Application-defined metadata for deployment and diagnostics.</summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Canonical device endpoint.</summary>
    public EndpointAddress Address => new(Id, EndpointKind.Device, DisplayName);

    /// <summary>Create a device record.</summary>
    public static LorrirexDevice Create(string userId, string? displayName = null, string? id = null)
    {
        // Whitespace-only user ids are rejected as well as null or empty, so every device record
        // carries a usable owner.
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException("User id is required.", nameof(userId));
        }

        // IsTrusted defaults to true and RegisteredAt to the current UTC time, so a created device
        // starts out trusted.
        return new LorrirexDevice
        {
            Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id,
            UserId = userId,
            DisplayName = displayName,
        };
    }
}
