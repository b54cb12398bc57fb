namespace Lorrirex;

/// <summary>Lightweight per-account entry shown in the admin user list.</summary>
public sealed record LorrirexAdminUser(LorrirexUser User, bool IsConfiguredAdmin, bool IsOnline);

/// <summary>Page of admin user lists returned by <c>GET /api/admin/users</c>.</summary>
public sealed record LorrirexAdminUserPage(IReadOnlyList<LorrirexAdminUser> Items, int Total, int Page, int PageSize);

/// <summary>Detail view for <c>GET /api/admin/users/{id}</c>.</summary>
public sealed record LorrirexAdminUserDetail(
    LorrirexAdminUser Account,
    IReadOnlyList<LorrirexAdminDevice> Devices,
    IReadOnlyList<LorrirexAdminSession> Sessions,
    IReadOnlyList<LorrirexAdminAuditEntry> RecentAudit);

/// <summary>Device row shown in admin account views.</summary>
public sealed record LorrirexAdminDevice(
    string Id,
    string DisplayName,
    bool IsTrusted,
    bool HasSigningKey,
    DateTimeOffset RegisteredAt,
    DateTimeOffset? LastSeenAt);
