/*
 * Holds host configuration as init-only properties, most with built-in defaults, and references
 * small option records for ClamAv, ICE servers, TURN REST credentials and retention. Two methods
 * derive values from these settings. IsLarge counts a conversation's active user participants
 * against LargeConversationMembers. ResolveAccessTokenLifetime picks an access-token lifetime from
 * two optional settings and falls back to seven days.
 */
namespace Lorrirex;

public sealed class LorrirexHostOptions
{
    public bool SeedDemoData { get; init; }

    public LorrirexDiscoveryMode DiscoveryMode { get; init; }

    public MessageOrdering Ordering { get; init; }

    public int? TokenLifetimeDays { get; init; }

    public int? AccessTokenLifetimeHours { get; init; }

    public long LegacyReplayRewind { get; init; }
    = 10_000;

    public int RefreshTokenLifetimeDays { get; init; }
    = 30;

    public int RefreshGraceSeconds { get; init; }
    = 60;

    public int MinPasswordLength { get; init; }
    = 10;

    public string[] AdminUserNames { get; init; }
    = [];

    public int MaxConnections { get; init; }

    public int MaxSocketsPerUser { get; init; }
    = 5;

    public int MaxConcurrentConnects { get; init; }
    = 256;

    public TimeSpan ConnectQueueTimeout { get; init; }
    = TimeSpan.FromSeconds(20);

    public int SocketBroadcastBacklog { get; init; }
    = 512;

    public int SocketOwnFrameCredits { get; init; }
    = 256;

    public int SocketRateLimit { get; init; }
    = 60;

    public TimeSpan SocketRateWindow { get; init; }
    = TimeSpan.FromSeconds(10);

    public TimeSpan PresenceDebounce { get; init; }
    = TimeSpan.FromSeconds(3);

    public int LargeConversationMembers { get; init; }
    = 500;

    public TimeSpan TokenCacheTtl { get; init; }
    = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Returns true only when strictly more than LargeConversationMembers participants are both
    /// active and user endpoints. With the default of 500, exactly 500 such participants is not
    /// large but 501 is. Participants with other statuses or endpoint kinds are not counted.
    /// </summary>
    public bool IsLarge(Conversation conversation)
    {
        ArgumentNullException.ThrowIfNull(conversation);

        return conversation.Participants.Count(
            static participant =>
                participant.Status == ConversationParticipantStatus.Active
                && participant.Endpoint.Kind == EndpointKind.User) > LargeConversationMembers;
    }

    public string FileStorePath { get; init; }
    = "lorrirex-files";

    /// <summary>
    /// The default of 262,144,000 bytes equals 250 MiB (250 × 1024 × 1024).
    /// </summary>
    public long PerUserDailyUploadQuotaBytes { get; init; }
    = 262_144_000;

    public string[]? AllowedUploadContentTypes { get; init; }

    public ClamAvOptions? ClamAv { get; init; }

    public LorrirexIceServerOptions[] IceServers { get; init; }
    = [];

    public TurnRestOptions? Turn { get; init; }

    public RetentionOptions? Retention { get; init; }

    public TimeSpan ShutdownGrace { get; init; }
    = TimeSpan.FromSeconds(10);

    public SignaturePolicy SignaturePolicy { get; init; }
    = SignaturePolicy.AcceptUnsigned;

    public bool AllowExternalAccountProvisioning { get; init; }
    = true;

    public TimeSpan SocketRevalidationInterval { get; init; }
    = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Precedence: a positive AccessTokenLifetimeHours wins, then a positive TokenLifetimeDays,
    /// then seven days. Zero or negative values count as unset, so hours 0 with days 3 yields three
    /// days.
    /// </summary>
    public TimeSpan ResolveAccessTokenLifetime()
    {
        if (AccessTokenLifetimeHours is { } hours and > 0)
        {
            return TimeSpan.FromHours(hours);
        }

        if (TokenLifetimeDays is { } days and > 0)
        {
            return TimeSpan.FromDays(days);
        }

        return TimeSpan.FromDays(7);
    }
}

public sealed record ClamAvOptions
{
    public required string Host { get; init; }

    public int Port { get; init; }
    = 3310;

    public bool FailClosed { get; init; }

    public int ScanTimeoutSeconds { get; init; }
    = 30;
}

public sealed record LorrirexIceServerOptions
{
    public required string[] Urls { get; init; }

    public string? Username { get; init; }

    public string? Credential { get; init; }
}

/// <summary>
/// Both Uris and StaticAuthSecret must be set at construction, and credentials default to a
/// 60-minute TTL.
/// </summary>
public sealed record TurnRestOptions
{
    public required string[] Uris { get; init; }

    public required string StaticAuthSecret { get; init; }

    public int CredentialTtlMinutes { get; init; }
    = 60;
}

public sealed record RetentionOptions
{
    public int? MessageTtlDays { get; init; }

    public int? TombstoneTtlDays { get; init; }

    public int AuditTtlDays { get; init; }
    = 365;

    public int SweepIntervalMinutes { get; init; }
    = 60;
}
