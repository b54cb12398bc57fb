using System;
using System.Collections.Generic;

namespace Lorrirex;

/// <summary>
/// A signed-in admin device session.
/// </summary>
public sealed record LorrirexAdminSession(
    string SessionId,
    string DeviceId,
    string DeviceName,
    DateTimeOffset CreatedAt,
    DateTimeOffset LastSeenAt,
    DateTimeOffset RefreshExpiresAt,
    DateTimeOffset? RevokedAt,
    string? RevokedReason);

/// <summary>One audit row.</summary>
public sealed record LorrirexAdminAuditEntry(
    long Id,
    DateTimeOffset At,
    string Action,
    string? ActorUserId,
    string? Target,
    string? Detail,
    string? RemoteAddress);

/// <summary>A page of audit rows plus a cursor for the next page.</summary>
public sealed record LorrirexAdminAuditPage(
    IReadOnlyList<LorrirexAdminAuditEntry> Items,
    string? NextCursor);

/// <summary>Counters for the dashboard.</summary>
public sealed record LorrirexAdminOverview(
    int ActiveUsers,
    int SuspendedUsers,
    int DisabledUsers,
    int DeletedUsers,
    int Admins,
    int SignUpsToday,
    int SignUpsLast7Days,
    int Sockets,
    int OnlineUsers,
    LorrirexDiscoveryMode DiscoveryMode,
    MessageOrdering Ordering,
    LorrirexGlobalSettings Settings,
    LorrirexAdminRegistration Registration,
    string ServerVersion,
    int ReauthMinutes);
