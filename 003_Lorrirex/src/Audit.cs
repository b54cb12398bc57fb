using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lorrirex;

/// <summary>
/// Durable, append-only audit trail of security-relevant events.
/// One row per event; the connection string and secrets are
/// never stored in it.
/// </summary>
public interface IAuditLog
{
    /// <summary>
    /// Callers pass only event data. Connection strings and other secrets must be kept out of the
    /// event.
    /// </summary>
    ValueTask AppendAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default);
    ValueTask<IReadOnlyList<AuditEvent>> ListAsync(int limit, DateTimeOffset? before = null, CancellationToken cancellationToken = default);
}

/// <summary>Administrator audit search and export.</summary>
public interface IAuditQuery
{
    ValueTask<AuditPage> QueryAsync(AuditQuery query, CancellationToken cancellationToken = default);
}

/// <summary>Well-known audit action names. Values are part of the audit export format.</summary>
public static class AuditActions
{
    /// <summary>
    /// These strings are stored and exported. Renaming a constant is harmless, but changing its
    /// value stops it matching events already recorded.
    /// </summary>
    public const string LoginSucceeded = "login-succeeded";
    public const string LoginFailed = "login-failed";
    public const string AccountLocked = "account-locked";
    public const string Register = "register";
    /// <summary>First device registration for an account.</summary>
    public const string DeviceRegistered = "device-registered";
    public const string TokenRefreshed = "token-refreshed";
    /// <summary>
    /// Recorded when a retired refresh token is replayed, which RefreshAsync treats as theft and
    /// answers by revoking the whole session.
    /// </summary>
    public const string RefreshReuseDetected = "refresh-reuse-detected";
    // A replay that arrived during the grace window of a just-rotated token was
    // refused without revoking the session.
    public const string RefreshGraceRefused = "refresh-grace-refused";
    public const string SessionRevoked = "session-revoked";
    public const string PasswordChanged = "password-changed";
    public const string RoleChanged = "role-changed";
    public const string ParticipantRemoved = "participant-removed";
    public const string ConversationUpdated = "conversation-updated";
    public const string ConversationDeleted = "conversation-deleted";
    public const string MessageDeleted = "message-deleted";
    public const string FileUploaded = "file-uploaded";
    public const string FileDownloadDenied = "file-download-denied";
    public const string FileInfected = "file-infected";
    /// <summary>
    /// A rejected message signature. Releasing an unsigned mandatory-signing message is recorded
    /// under a separate action.
    /// </summary>
    public const string SignatureRejected = "signature-rejected";
    /// <summary>Outbox release of a mandatory-signing message without a valid signature.</summary>
    public const string SignatureAcceptedUnsigned = "signature-accepted-unsigned";
    public const string AdminAction = "admin-action";
    /// <summary>Recent password re-verification that authorizes sensitive admin operations.</summary>
    public const string AdminElevated = "admin-elevated";
    /// <summary>A failed re-verification. Counts toward the account lockout bucket.</summary>
    public const string AdminElevationFailed = "admin-elevation-failed";
    /// <summary>A sensitive operation refused because the caller was not elevated or the
    /// capability is missing. Retained separately from routine login failures.</summary>
    public const string AdminDenied = "admin-denied";
    public const string UserBlocked = "user-blocked";
}

/// <summary>One security-relevant event. <see cref="Target"/> is the affected user, session or name.</summary>
public sealed record AuditEvent(
    DateTimeOffset At,
    string Action,
    string? ActorUserId,
    string? Target,
    string? Detail,
    string? RemoteAddress);

/// <summary>An event with the id the log assigned to it; ids only grow.</summary>
public sealed record AuditRecord(long Id, AuditEvent Event);

/// <summary>Filters of an audit search; null filters match everything. Pages run below <see cref="BeforeId"/>.</summary>
public sealed record AuditQuery
{
    public int Limit { get; init; } = 100;
    public long? BeforeId { get; init; }
    public string? Action { get; init; }
    public string? ActorUserId { get; init; }
    public string? Target { get; init; }
    public DateTimeOffset? From { get; init; }
    public DateTimeOffset? To { get; init; }
}

/// <summary>Newest first; <see cref="NextCursor"/> is the BeforeId of the next page, null on the last one.</summary>
public sealed record AuditPage(IReadOnlyList<AuditRecord> Items, long? NextCursor);
