// Stand-in for the Lorrirex server: sign-in, tokens and sessions, on LorrirexAuthService.
namespace Lorrirex.Server;

public static class AuthEndpoints
{
    /// <summary>The calls made before there is an access token.</summary>
    public static void MapAnonymous(RouteGroupBuilder api)
    {
        api.MapGet("auth/config", GetConfigAsync);
        api.MapPost("auth/register", RegisterAsync);
        api.MapPost("auth/login", async (LorrirexLoginRequest request, HttpContext http, ServerState state) =>
            await state.Auth.LoginAsync(request, http.RemoteAddress(), http.RequestAborted));
        api.MapPost("auth/refresh", RefreshAsync);
        api.MapPost("auth/logout", async (HttpContext http, ServerState state) =>
        {
            await state.Auth.LogoutAsync(http.BearerToken() ?? string.Empty, http.RequestAborted);
            return Results.NoContent();
        });
    }

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("auth/password", async (PasswordChange request, HttpContext http, ServerState state) =>
            new LorrirexRevokedSessionsResponse(await state.Auth.ChangePasswordAsync(
                http.Principal().User.Id, request.CurrentPassword, request.NewPassword, http.Principal().SessionId, http.RequestAborted))).ClosingRevokedSockets();
        api.MapGet("auth/sessions", ListSessionsAsync);
        api.MapDelete("auth/sessions/{sessionId}", async (string sessionId, HttpContext http, ServerState state) =>
            await state.Auth.RevokeSessionAsync(sessionId, http.Principal().User.Id, http.RequestAborted) is null
                ? LorrirexServerHost.Error(StatusCodes.Status404NotFound, "Session not found.")
                : Results.NoContent()).ClosingRevokedSockets();
        // Signs out every other session; the calling one stays.
        api.MapPost("auth/revoke-all", async (HttpContext http, ServerState state) =>
            new LorrirexRevokedSessionsResponse(await state.Auth.RevokeAllSessionsAsync(
                http.Principal().User.Id, http.Principal().SessionId, http.RequestAborted))).ClosingRevokedSockets();
        api.MapGet("bootstrap", (HttpContext http, ServerState state) => state.BootstrapAsync(http.Principal(), http.RequestAborted));
        api.MapGet("rtc/ice-servers", (HttpContext http, ServerState state) =>
            LorrirexIceServers.Build(state.Options, http.Principal().User.Id, DateTimeOffset.UtcNow));
    }

    private static async Task<LorrirexServerConfigResponse> GetConfigAsync(ServerState state, IConfiguration configuration, CancellationToken cancellationToken)
    {
        var status = await state.Registration.GetStatusAsync(cancellationToken);
        // LorrirexAuthService falls back to 8 for a minimum that is not positive.
        var minPasswordLength = state.Options.MinPasswordLength > 0 ? state.Options.MinPasswordLength : 8;
        var ssoProvider = OidcEndpoints.Provider(configuration);
        return new LorrirexServerConfigResponse(
            status.AllowSelfRegistration, SsoEnabled: ssoProvider is not null, ssoProvider, minPasswordLength,
            RegistrationFull: status.AccountLimitReached || status.DailyLimitReached);
    }

    private static async Task<IResult> RegisterAsync(LorrirexRegisterRequest request, HttpContext http, ServerState state)
    {
        var cancellationToken = http.RequestAborted;
        if (state.IsAdminUserName(request.UserName))
        {
            return Results.Ok(await ClaimAdminAsync(request, http, state));
        }

        // RegisterAsync enforces none of the registration settings, so they are checked here.
        var status = await state.Registration.GetStatusAsync(cancellationToken);
        if (!status.IsOpen)
        {
            return LorrirexServerHost.Error(
                StatusCodes.Status403Forbidden,
                status.AllowSelfRegistration ? "Registration is full on this server." : "Registration is closed on this server.");
        }

        return Results.Ok(await state.Auth.RegisterAsync(request, cancellationToken));
    }

    /// <summary>
    /// A name given with --admin is reserved, and EnsureAdminAccountsAsync provisions it without a
    /// password at start; its first registration sets that password through EnsureDefaultAdminAsync.
    /// Being an existing account, it is not counted against the registration caps.
    /// </summary>
    private static async Task<LorrirexAuthResponse> ClaimAdminAsync(LorrirexRegisterRequest request, HttpContext http, ServerState state)
    {
        var cancellationToken = http.RequestAborted;
        var displayName = request.DisplayName?.Trim();
        if (!string.IsNullOrEmpty(displayName))
        {
            LorrirexUser.ValidateDisplayName(displayName);
        }

        // Under the registration gate, so two racing claims cannot both set the password.
        using (await state.Registration.EnterAsync(cancellationToken))
        {
            if (!await state.Auth.EnsureDefaultAdminAsync(request.UserName, request.Password, cancellationToken))
            {
                throw new LorrirexAuthException("User name is already taken.");
            }
        }

        var response = await state.Auth.LoginAsync(
            new LorrirexLoginRequest(request.UserName, request.Password, null, request.DeviceName, request.DevicePublicKey),
            http.RemoteAddress(), cancellationToken);
        if (string.IsNullOrEmpty(displayName))
        {
            return response;
        }

        var user = response.User with { DisplayName = displayName };
        await state.Users.SaveUserAsync(user, cancellationToken);
        return response with { User = await state.GetUserAsync(user.Id, cancellationToken) };
    }

    private static async Task<IResult> RefreshAsync(RefreshRequest request, HttpContext http, ServerState state)
    {
        try
        {
            return Results.Ok(await state.Auth.RefreshAsync(request.RefreshToken ?? string.Empty, http.RemoteAddress(), http.RequestAborted));
        }
        catch (LorrirexAuthException exception)
        {
            // A 401 with an error tells the client the refresh token is gone for good.
            return LorrirexServerHost.Error(StatusCodes.Status401Unauthorized, exception.Message);
        }
    }

    /// <summary>Session rows carry token hashes, so only their public part is sent.</summary>
    private static async Task<IReadOnlyList<LorrirexSessionInfo>> ListSessionsAsync(HttpContext http, ServerState state)
    {
        var principal = http.Principal();
        var sessions = await state.Auth.ListSessionsAsync(principal.User.Id, http.RequestAborted);
        return sessions
            .Select(session => new LorrirexSessionInfo(
                session.SessionId, session.DeviceId, session.DeviceName ?? session.DeviceId, session.CreatedAt, session.LastSeenAt,
                Current: session.SessionId == principal.SessionId))
            .ToArray();
    }

    private sealed record RefreshRequest(string? RefreshToken);

    private sealed record PasswordChange(string CurrentPassword, string NewPassword);
}
