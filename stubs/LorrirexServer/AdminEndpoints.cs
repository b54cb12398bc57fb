// Stand-in for the Lorrirex server: the admin console's API (overview, people, audit, settings and
// elevation), on the library's user, session, audit and settings stores and LorrirexAuthService.
using System.Globalization;

namespace Lorrirex.Server;

/// <summary>
/// Every admin call is for admins only. The calls that change something also need an elevated
/// session (a recent sign-in or password check, within Lorrirex:ReauthMinutes, 10 by default);
/// without one they answer 403 <c>{"error":"reauth-required","method":...}</c>.
/// </summary>
public static class AdminEndpoints
{
    private const int DefaultReauthMinutes = 10;
    private const int RecentAuditPerUser = 20;

    public static void Map(RouteGroupBuilder api)
    {
        var admin = api.MapGroup("admin").AddEndpointFilter(RequireAdminAsync);
        admin.MapGet("overview", GetOverviewAsync);
        admin.MapGet("users", QueryUsersAsync);
        admin.MapGet("users/{userId}", GetUserAsync);
        admin.MapGet("audit", QueryAuditAsync);
        admin.MapGet("settings", (ServerState state, CancellationToken cancellationToken) => state.Settings.GetAsync(cancellationToken));
        admin.MapGet("elevate", (HttpContext http, ServerState state) =>
            state.Auth.GetElevationAsync(http.Principal(), ReauthWindow(http), http.RequestAborted));
        admin.MapPost("elevate", (LorrirexElevateRequest request, HttpContext http, ServerState state) =>
            state.Auth.ElevateAsync(http.Principal(), request.Password, ReauthWindow(http), http.RemoteAddress(), http.RequestAborted));

        var elevated = admin.MapGroup(string.Empty).AddEndpointFilter(RequireElevationAsync);
        elevated.MapPost("users/{userId}/role", SetRoleAsync);
        elevated.MapPost("users/{userId}/status", SetStatusAsync).ClosingRevokedSockets();
        elevated.MapPost("users/{userId}/password", ResetPasswordAsync).ClosingRevokedSockets();
        elevated.MapPost("users/{userId}/unlock", UnlockAsync);
        elevated.MapPost("users/{userId}/sessions/{sessionId}/revoke", RevokeSessionAsync).ClosingRevokedSockets();
        elevated.MapPost("users/{userId}/sessions/revoke-all", RevokeAllSessionsAsync).ClosingRevokedSockets();
        elevated.MapPatch("settings", PatchSettingsAsync);
        elevated.MapPut("settings", (LorrirexGlobalSettings settings, HttpContext http, ServerState state) =>
            SaveSettingsAsync(settings, http, state));
    }

    private static TimeSpan ReauthWindow(HttpContext http) =>
        TimeSpan.FromMinutes(ReauthMinutes(http));

    private static int ReauthMinutes(HttpContext http) =>
        http.RequestServices.GetRequiredService<IConfiguration>().GetValue("Lorrirex:ReauthMinutes", DefaultReauthMinutes);

    private static async ValueTask<object?> RequireAdminAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var state = http.RequestServices.GetRequiredService<ServerState>();
        if (!state.Auth.IsAdmin(http.Principal()))
        {
            await AuditDeniedAsync(http, state, "not-admin");
            return LorrirexServerHost.Error(StatusCodes.Status403Forbidden, "Only administrators may do this.");
        }

        return await next(context);
    }

    private static async ValueTask<object?> RequireElevationAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var state = http.RequestServices.GetRequiredService<ServerState>();
        var elevation = await state.Auth.GetElevationAsync(http.Principal(), ReauthWindow(http), http.RequestAborted);
        if (!elevation.Elevated)
        {
            await AuditDeniedAsync(http, state, "reauth-required");
            return LorrirexServerHost.Error(StatusCodes.Status403Forbidden, "reauth-required", elevation.Method);
        }

        return await next(context);
    }

    private static ValueTask AuditDeniedAsync(HttpContext http, ServerState state, string reason) =>
        AuditAsync(http, state, AuditActions.AdminDenied, http.GetRouteValue("userId") as string,
            $"{reason}: {http.Request.Method} {http.Request.Path}");

    private static ValueTask AuditAsync(HttpContext http, ServerState state, string action, string? target, string? detail) =>
        state.Audit.AppendAsync(
            new AuditEvent(DateTimeOffset.UtcNow, action, http.Principal().User.Id, target, detail, http.RemoteAddress()),
            http.RequestAborted);

    private static async Task<LorrirexAdminOverview> GetOverviewAsync(HttpContext http, ServerState state)
    {
        var cancellationToken = http.RequestAborted;
        var users = state.Users;
        var settings = await state.Settings.GetAsync(cancellationToken);
        var registration = await state.Registration.GetStatusAsync(cancellationToken);
        var (sockets, onlineUsers) = state.Hub.Counts();
        return new LorrirexAdminOverview(
            ActiveUsers: await users.CountUsersAsync(new UserCountFilter(UserStatus.Active), cancellationToken),
            SuspendedUsers: await users.CountUsersAsync(new UserCountFilter(UserStatus.Suspended), cancellationToken),
            DisabledUsers: await users.CountUsersAsync(new UserCountFilter(UserStatus.Disabled), cancellationToken),
            DeletedUsers: await users.CountUsersAsync(new UserCountFilter(UserStatus.Deleted), cancellationToken),
            Admins: await CountAdminsAsync(state, cancellationToken),
            SignUpsToday: registration.RegisteredToday,
            SignUpsLast7Days: await users.CountUsersAsync(
                new UserCountFilter(CreatedSince: DateTimeOffset.UtcNow.AddDays(-7), ExcludeDeleted: true), cancellationToken),
            Sockets: sockets,
            OnlineUsers: onlineUsers,
            state.Options.DiscoveryMode,
            state.Options.Ordering,
            settings,
            // The stand-in pins no registration setting; everything is set in Settings.
            new LorrirexAdminRegistration(registration.AllowSelfRegistration, OpenPinned: null, registration, PinnedMaxAccounts: null, PinnedMaxPerDay: null),
            LorrirexVersion.Product,
            ReauthMinutes(http));
    }

    /// <summary>Accounts with the admin role, and configured admins whose stored role is not Admin.</summary>
    private static async ValueTask<int> CountAdminsAsync(ServerState state, CancellationToken cancellationToken)
    {
        var admins = await state.Users.CountUsersAsync(new UserCountFilter(Role: LorrirexRole.Admin, ExcludeDeleted: true), cancellationToken);
        foreach (var userName in state.Options.AdminUserNames ?? [])
        {
            if (!string.IsNullOrWhiteSpace(userName)
                && await state.Users.GetUserByUserNameAsync(userName.Trim(), cancellationToken) is { } user
                && user.Role != LorrirexRole.Admin && user.Status != UserStatus.Deleted)
            {
                admins++;
            }
        }

        return admins;
    }

    private static LorrirexAdminUser ToAdminUser(LorrirexUser user, ServerState state) =>
        new(user, IsConfiguredAdmin: state.Auth.IsAdmin(user.Id), IsOnline: state.Hub.IsOnline(user.Id));

    private static async Task<LorrirexAdminUserPage> QueryUsersAsync(
        HttpContext http, ServerState state, int page = 1, int pageSize = 50, string? q = null,
        UserStatus? status = null, LorrirexRole? role = null, string? sort = null, string? dir = null)
    {
        var query = new UserAdminQuery(
            q, status, role, sort == "created" ? UserAdminSort.Created : UserAdminSort.Name, dir == "desc", page, pageSize);
        var result = await state.Users.QueryUsersAsync(query, http.RequestAborted);
        return new LorrirexAdminUserPage(
            result.Users.Select(user => ToAdminUser(user, state)).ToArray(), result.Total, Math.Max(1, page), Math.Max(1, pageSize));
    }

    /// <summary>
    /// Sessions come straight from the session store, revoked ones included, and leave without
    /// their token hashes. Recent activity is what the user did and what was done to them.
    /// </summary>
    private static async Task<LorrirexAdminUserDetail> GetUserAsync(string userId, HttpContext http, ServerState state)
    {
        var cancellationToken = http.RequestAborted;
        var user = await state.GetUserAsync(userId, cancellationToken);
        var devices = await state.Users.GetDevicesForUserAsync(user.Id, cancellationToken);
        var sessions = await state.Sessions.ListForUserAsync(user.Id, cancellationToken);
        var byThem = await state.Audit.QueryAsync(new AuditQuery { Limit = RecentAuditPerUser, ActorUserId = user.Id }, cancellationToken);
        var aboutThem = await state.Audit.QueryAsync(new AuditQuery { Limit = RecentAuditPerUser, Target = user.Id }, cancellationToken);
        return new LorrirexAdminUserDetail(
            ToAdminUser(user, state),
            devices.Select(device => new LorrirexAdminDevice(
                device.Id, device.DisplayName ?? device.Id, device.IsTrusted, HasSigningKey: !string.IsNullOrEmpty(device.PublicKey),
                device.RegisteredAt, device.LastSeenAt)).ToArray(),
            sessions.OrderByDescending(session => session.CreatedAt)
                .Select(session => new LorrirexAdminSession(
                    session.SessionId, session.DeviceId, session.DeviceName ?? session.DeviceId, session.CreatedAt, session.LastSeenAt,
                    session.RefreshExpiresAt, session.RevokedAt, session.RevokedReason))
                .ToArray(),
            byThem.Items.Concat(aboutThem.Items).DistinctBy(record => record.Id).OrderByDescending(record => record.Id)
                .Take(RecentAuditPerUser).Select(ToAuditEntry).ToArray());
    }

    private static LorrirexAdminAuditEntry ToAuditEntry(AuditRecord record) =>
        new(record.Id, record.Event.At, record.Event.Action, record.Event.ActorUserId, record.Event.Target, record.Event.Detail, record.Event.RemoteAddress);

    /// <summary>The cursor is the id below which the next page starts, as text.</summary>
    private static async Task<LorrirexAdminAuditPage> QueryAuditAsync(
        HttpContext http, ServerState state, int limit = 100, string? action = null, string? actor = null, string? target = null, string? cursor = null)
    {
        long? beforeId = null;
        if (!string.IsNullOrEmpty(cursor))
        {
            beforeId = long.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                ? id
                : throw new ArgumentException("The audit cursor is not valid.", nameof(cursor));
        }

        var page = await state.Audit.QueryAsync(
            new AuditQuery { Limit = limit, BeforeId = beforeId, Action = action, ActorUserId = actor, Target = target }, http.RequestAborted);
        return new LorrirexAdminAuditPage(page.Items.Select(ToAuditEntry).ToArray(), page.NextCursor?.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Admins manage their own account from their profile, so they cannot demote or suspend themselves here.</summary>
    private static async ValueTask<LorrirexUser> OtherUserAsync(string userId, HttpContext http, ServerState state)
    {
        var user = await state.GetUserAsync(userId, http.RequestAborted);
        return user.Id == http.Principal().User.Id
            ? throw LorrirexConversationException.Forbidden("You cannot change your own role or status.")
            : user;
    }

    private static TEnum ParseName<TEnum>(string? name, string what) where TEnum : struct, Enum =>
        Enum.TryParse<TEnum>(name, out var value) && Enum.IsDefined(value)
            ? value
            : throw new ArgumentException($"'{name}' is not a {what}.", what);

    private static async Task<LorrirexUser> SetRoleAsync(string userId, LorrirexAdminRoleRequest request, HttpContext http, ServerState state)
    {
        var role = ParseName<LorrirexRole>(request.Role, "role");
        var user = await OtherUserAsync(userId, http, state);
        await state.Users.SaveUserAsync(user with { Role = role, UpdatedAt = DateTimeOffset.UtcNow }, http.RequestAborted);
        await AuditAsync(http, state, AuditActions.RoleChanged, user.Id, role.ToString());
        return await state.GetUserAsync(user.Id, http.RequestAborted);
    }

    /// <summary>Any status but Active signs the user out everywhere.</summary>
    private static async Task<LorrirexAdminStatusResponse> SetStatusAsync(string userId, StatusRequest request, HttpContext http, ServerState state)
    {
        var status = ParseName<UserStatus>(request.Status, "status");
        var user = await OtherUserAsync(userId, http, state);
        await state.Users.SaveUserAsync(user with { Status = status, UpdatedAt = DateTimeOffset.UtcNow }, http.RequestAborted);
        var revoked = status == UserStatus.Active
            ? []
            : await state.Auth.RevokeAllSessionsAsync(user.Id, cancellationToken: http.RequestAborted);
        await AuditAsync(http, state, AuditActions.AdminAction, user.Id, "status-" + status.ToString().ToLowerInvariant());
        return new LorrirexAdminStatusResponse(await state.GetUserAsync(user.Id, http.RequestAborted), revoked);
    }

    /// <summary>The library records the change under the user's own id, so the admin's part is recorded too.</summary>
    private static async Task<LorrirexRevokedSessionsResponse> ResetPasswordAsync(string userId, PasswordReset request, HttpContext http, ServerState state)
    {
        var user = await state.GetUserAsync(userId, http.RequestAborted);
        var revoked = await state.Auth.AdminResetPasswordAsync(user.Id, request.NewPassword, http.RequestAborted);
        await AuditAsync(http, state, AuditActions.AdminAction, user.Id, "password-reset");
        return new LorrirexRevokedSessionsResponse(revoked);
    }

    /// <summary>The sign-in throttle is keyed by the lower-case user name, not the id the client sends.</summary>
    private static async Task<IResult> UnlockAsync(string userId, HttpContext http, ServerState state)
    {
        var user = await state.GetUserAsync(userId, http.RequestAborted);
        await state.Auth.UnlockAsync((user.UserName ?? user.Id).ToLowerInvariant(), http.Principal().User.Id, http.RequestAborted);
        return Results.NoContent();
    }

    private static async Task<IResult> RevokeSessionAsync(string userId, string sessionId, HttpContext http, ServerState state)
    {
        if ((await state.Sessions.GetAsync(sessionId, http.RequestAborted))?.UserId != userId)
        {
            return LorrirexServerHost.Error(StatusCodes.Status404NotFound, "Session not found.");
        }

        await state.Auth.RevokeSessionAsync(sessionId, http.Principal().User.Id, http.RequestAborted);
        return Results.NoContent();
    }

    private static async Task<LorrirexRevokedSessionsResponse> RevokeAllSessionsAsync(string userId, HttpContext http, ServerState state)
    {
        var user = await state.GetUserAsync(userId, http.RequestAborted);
        var revoked = await state.Auth.RevokeAllSessionsAsync(user.Id, cancellationToken: http.RequestAborted);
        await AuditAsync(http, state, AuditActions.AdminAction, user.Id, "sessions-revoked");
        return new LorrirexRevokedSessionsResponse(revoked);
    }

    /// <summary>
    /// A patch cannot send null for "no limit", so the client sends 0 (or less) to clear a cap; a
    /// stored 0 would instead close registration.
    /// </summary>
    private static async Task<LorrirexGlobalSettings> PatchSettingsAsync(LorrirexGlobalSettingsPatch patch, HttpContext http, ServerState state)
    {
        var current = await state.Settings.GetAsync(http.RequestAborted);
        return await SaveSettingsAsync(
            current with
            {
                ChannelCreation = patch.ChannelCreation ?? current.ChannelCreation,
                GroupCreation = patch.GroupCreation ?? current.GroupCreation,
                AllowSelfRegistration = patch.AllowSelfRegistration ?? current.AllowSelfRegistration,
                MaxAccounts = patch.MaxAccounts is { } maxAccounts ? (maxAccounts > 0 ? maxAccounts : null) : current.MaxAccounts,
                MaxRegistrationsPerDay = patch.MaxRegistrationsPerDay is { } maxPerDay ? (maxPerDay > 0 ? maxPerDay : null) : current.MaxRegistrationsPerDay
            },
            http, state);
    }

    private static async Task<LorrirexGlobalSettings> SaveSettingsAsync(LorrirexGlobalSettings settings, HttpContext http, ServerState state)
    {
        await state.Settings.SaveAsync(settings, http.RequestAborted);
        await AuditAsync(http, state, AuditActions.AdminAction, null, "settings-changed");
        return await state.Settings.GetAsync(http.RequestAborted);
    }

    private sealed record StatusRequest(string Status);

    private sealed record PasswordReset(string NewPassword);
}
