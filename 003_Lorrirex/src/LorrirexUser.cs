using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lorrirex;

/// <summary>
/// An account on a Lorrirex server. Role and status are stored as their int values,
/// so member order of <see cref="LorrirexRole"/> and <see cref="UserStatus"/> is part of the schema.
/// </summary>
public sealed record LorrirexUser
{
    /// <summary>Stable user id.</summary>
    public required string Id { get; init; }

    /// <summary>Name shown to other users; never blank.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Sign-in name; null for users known only by id.</summary>
    public string? UserName { get; init; }

    public string? Email { get; init; }

    public UserStatus Status { get; init; }

    public LorrirexRole Role { get; init; }

    public DateTimeOffset? LastSeenAt { get; init; }

    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    public string? AvatarBase64 { get; init; }

    /// <summary>Changes with every new avatar; the <c>v=</c> value of the avatar URL.</summary>
    public string? AvatarVersion { get; init; }

    public IReadOnlyDictionary<string, string> Metadata { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Canonical user endpoint.</summary>
    [JsonIgnore]
    public EndpointAddress Address => new(Id, EndpointKind.User, DisplayName);

    /// <summary>Create an active member account.</summary>
    public static LorrirexUser Create(string displayName, string? userName = null, string? email = null, string? userId = null)
    {
        ValidateDisplayName(displayName);
        ValidateUserName(userName);
        var now = DateTimeOffset.UtcNow;
        return new LorrirexUser
        {
            Id = string.IsNullOrWhiteSpace(userId) ? Guid.NewGuid().ToString("N") : userId,
            DisplayName = displayName,
            UserName = userName,
            Email = email,
            CreatedAt = now,
            UpdatedAt = now,
        };
    }

    /// <summary>A null user name is allowed; a blank or over-long one is not.</summary>
    public static void ValidateUserName(string? userName)
    {
        if (userName is not null && (string.IsNullOrWhiteSpace(userName) || userName.Length > LorrirexAuthService.MaxUserNameLength))
        {
            throw new ArgumentException($"User name must be 1 to {LorrirexAuthService.MaxUserNameLength} characters.", nameof(userName));
        }
    }

    public static void ValidateDisplayName(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Length > LorrirexAuthService.MaxDisplayNameLength)
        {
            throw new ArgumentException($"Display name must be 1 to {LorrirexAuthService.MaxDisplayNameLength} characters.", nameof(displayName));
        }
    }
}
