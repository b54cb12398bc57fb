/*
 * Exercises the auth service end to end over fresh in-memory stores: registration and login, token
 * validation, refresh-token rotation and reuse detection, logout, password change, elevation,
 * login throttling, external sign-in and admin bootstrapping. Each test builds its own service
 * through CreateService, so no users, sessions or failure counts carry over between tests.
 * Refusals are expected as LorrirexAuthException, and several tests pin the exact message text, so
 * changing those strings in the service breaks them.
 */
using Microsoft.Extensions.Logging.Abstractions;

namespace Lorrirex.Tests.Library;

public sealed class AuthServiceTests
{
    private const string Password = "river-stone-42";
    private const string NewPassword = "harbour-light-77";
    private const string Remote = "127.0.0.1";

    /// <summary>
    /// Options and throttle default to plain instances when null; the audit log and every store are
    /// new on each call, so two services from this helper share no stored state.
    /// </summary>
    private static LorrirexAuthService CreateService(LorrirexHostOptions? options = null, LoginThrottle? throttle = null) =>
        new(
            new InMemoryUserStore(),
            new InMemoryCredentialStore(),
            new InMemoryTokenStore(),
            options ?? new LorrirexHostOptions(),
            NullLogger<LorrirexAuthService>.Instance,
            new InMemoryAuthSessionStore(),
            throttle ?? new LoginThrottle(),
            new InMemoryAuditLog(),
            new InMemoryExternalIdentityStore());

    /// <summary>
    /// Converts the ValueTask to a Task for ThrowsAsync and returns the caught exception so callers
    /// can check its Message.
    /// </summary>
    private static Task<LorrirexAuthException> Refused<T>(Func<ValueTask<T>> call) =>
        Assert.ThrowsAsync<LorrirexAuthException>(() => call().AsTask());

    [Fact]
    public async Task RegisterThenLoginThenValidateToken()
    {
        var auth = CreateService();
        var registered = await auth.RegisterAsync(new LorrirexRegisterRequest("alice", "Alice", Password, "laptop"));

        // Logging in as ALICE reaches the account registered as alice, and registering Alice below
        // is refused as taken, so user names compare without regard to case.
        var login = await auth.LoginAsync(new LorrirexLoginRequest("ALICE", Password), Remote);
        var principal = await auth.ValidateTokenAsync(login.AccessToken);

        Assert.Equal(registered.User.Id, principal!.User.Id);
        Assert.Equal(login.SessionId, principal.SessionId);
        // An unknown token validates to null rather than throwing.
        Assert.Null(await auth.ValidateTokenAsync("not-a-token"));
        await Refused(() => auth.LoginAsync(new LorrirexLoginRequest("alice", "wrong-password-1"), Remote));
        Assert.Equal("User name is already taken.", (await Refused(() => auth.RegisterAsync(new LorrirexRegisterRequest("Alice", "Other", Password)))).Message);
        // Both weak passwords are refused at registration; the test does not pin which rule each
        // one breaks.
        await Refused(() => auth.RegisterAsync(new LorrirexRegisterRequest("bob", "Bob", "short")));
        await Refused(() => auth.RegisterAsync(new LorrirexRegisterRequest("bob", "Bob", "password123")));
    }

    [Fact]
    public async Task RefreshRotatesAndReusedRefreshTokenRevokesTheSession()
    {
        // A grace of zero makes any second use of an old refresh token count as reuse; compare the
        // next test, which keeps the default grace.
        var auth = CreateService(new LorrirexHostOptions { RefreshGraceSeconds = 0 });
        var first = await auth.RegisterAsync(new LorrirexRegisterRequest("alice", "Alice", Password));
        Assert.NotNull(await auth.ValidateTokenAsync(first.AccessToken));

        var second = await auth.RefreshAsync(first.RefreshToken!);

        Assert.Equal(first.SessionId, second.SessionId);
        Assert.Null(await auth.ValidateTokenAsync(first.AccessToken));
        Assert.NotNull(await auth.ValidateTokenAsync(second.AccessToken));

        // Reuse revokes the whole session, not just the stale token: the access token from the
        // valid refresh stops working, and its refresh token is then refused as revoked.
        var reuse = await Refused(() => auth.RefreshAsync(first.RefreshToken!));
        Assert.Equal("Refresh token reuse detected.", reuse.Message);
        Assert.Null(await auth.ValidateTokenAsync(second.AccessToken));
        Assert.Equal("Session has been revoked.", (await Refused(() => auth.RefreshAsync(second.RefreshToken!))).Message);
    }

    [Fact]
    public async Task ReplayWithinTheGraceWindowIsRefusedButKeepsTheSession()
    {
        var auth = CreateService();
        var first = await auth.RegisterAsync(new LorrirexRegisterRequest("alice", "Alice", Password));
        var second = await auth.RefreshAsync(first.RefreshToken!);

        // Under the default grace, replaying the superseded token fails with a different message
        // and leaves the rotated session alive, unlike the zero-grace case above.
        Assert.Equal("Invalid refresh token.", (await Refused(() => auth.RefreshAsync(first.RefreshToken!))).Message);
        Assert.NotNull(await auth.ValidateTokenAsync(second.AccessToken));
    }

    [Fact]
    public async Task LogoutRevokesTheSession()
    {
        var auth = CreateService();
        var session = await auth.RegisterAsync(new LorrirexRegisterRequest("alice", "Alice", Password));
        var principal = (await auth.ValidateTokenAsync(session.AccessToken))!;

        await auth.LogoutAsync(session.AccessToken);

        Assert.Null(await auth.ValidateTokenAsync(session.AccessToken));
        Assert.Equal("Session has been revoked.", (await Refused(() => auth.RefreshAsync(session.RefreshToken!))).Message);
        // Logout also ends elevation, even within a five-minute window that a fresh sign-in would
        // satisfy.
        Assert.False((await auth.GetElevationAsync(principal, TimeSpan.FromMinutes(5))).Elevated);
    }

    [Fact]
    public async Task PasswordChangeRevokesTheOtherSessions()
    {
        var auth = CreateService();
        var current = await auth.RegisterAsync(new LorrirexRegisterRequest("alice", "Alice", Password));
        var other = await auth.LoginAsync(new LorrirexLoginRequest("alice", Password), Remote);
        var userId = current.User.Id;

        var wrong = await Refused(() => auth.ChangePasswordAsync(userId, "wrong-password-1", NewPassword, current.SessionId));
        Assert.Equal("Current password is incorrect.", wrong.Message);

        // The session id passed as the last argument is spared: the returned list holds only the
        // other login's session, and the old password stops working afterward.
        var revoked = await auth.ChangePasswordAsync(userId, Password, NewPassword, current.SessionId);

        Assert.Equal(other.SessionId, Assert.Single(revoked).SessionId);
        Assert.NotNull(await auth.ValidateTokenAsync(current.AccessToken));
        Assert.Null(await auth.ValidateTokenAsync(other.AccessToken));
        await Refused(() => auth.LoginAsync(new LorrirexLoginRequest("alice", Password), Remote));
        await auth.LoginAsync(new LorrirexLoginRequest("alice", NewPassword), Remote);
    }

    [Fact]
    public async Task ElevationFollowsAFreshSignInOrAPasswordRecheck()
    {
        var auth = CreateService();
        var session = await auth.RegisterAsync(new LorrirexRegisterRequest("alice", "Alice", Password));
        var principal = (await auth.ValidateTokenAsync(session.AccessToken))!;

        // Registering counts as a password sign-in, so right afterward the five-minute window
        // reports elevation by the password method; a zero window finds it too old.
        var fresh = await auth.GetElevationAsync(principal, TimeSpan.FromMinutes(5));
        Assert.True(fresh.Elevated);
        Assert.Equal(LorrirexElevation.PasswordMethod, fresh.Method);
        Assert.False((await auth.GetElevationAsync(principal, TimeSpan.Zero)).Elevated);

        await Refused(() => auth.ElevateAsync(principal, "wrong-password-1", TimeSpan.FromMinutes(5), Remote));
        var elevated = await auth.ElevateAsync(principal, Password, TimeSpan.FromMinutes(5), Remote);

        Assert.True(elevated.Elevated);
        // Until lies roughly the requested five minutes ahead; the check allows one minute of
        // slack for time spent in the test.
        Assert.True(elevated.Until > DateTimeOffset.UtcNow.AddMinutes(4));
        // The password re-check holds on its own, without a recent sign-in.
        Assert.True((await auth.GetElevationAsync(principal, TimeSpan.Zero)).Elevated);
    }

    [Fact]
    public async Task RepeatedFailuresLockTheNameUntilUnlocked()
    {
        // With maxFailures 3, the three wrong passwords below use up the allowance, so even the
        // correct password is then refused.
        var auth = CreateService(throttle: new LoginThrottle(maxFailures: 3));
        await auth.RegisterAsync(new LorrirexRegisterRequest("alice", "Alice", Password));
        for (var attempt = 0; attempt < 3; attempt++)
        {
            await Refused(() => auth.LoginAsync(new LorrirexLoginRequest("alice", "wrong-password-1"), Remote));
        }

        var locked = await Refused(() => auth.LoginAsync(new LorrirexLoginRequest("alice", Password), Remote));
        Assert.StartsWith("Too many failed attempts. Try again in", locked.Message);

        // Unlocking by name clears the count and lets the correct password through at once.
        await auth.UnlockAsync("alice", "admin");
        await auth.LoginAsync(new LorrirexLoginRequest("alice", Password), Remote);
    }

    [Fact]
    public async Task ExternalLoginProvisionsAndThenReachesTheSameUser()
    {
        var auth = CreateService();
        await auth.RegisterAsync(new LorrirexRegisterRequest("carol", "Carol", Password));
        // The issuer and subject identify the external account. IsAdmin sets the role on each
        // login, so the second call, with IsAdmin false, demotes the same user to Member.
        var request = new LorrirexExternalLoginRequest("https://idp.example.test", "subject-1", Email: "carol@example.test", DisplayName: "Carol SSO", IsAdmin: true);

        var first = await auth.LoginExternalAsync(request);
        var second = await auth.LoginExternalAsync(request with { IsAdmin = false });

        // A local user named carol already exists, so the provisioned account receives the name
        // carol-1.
        Assert.Equal("carol-1", first.User.UserName);
        Assert.Equal(LorrirexRole.Admin, first.User.Role);
        Assert.Equal(first.User.Id, second.User.Id);
        Assert.Equal(LorrirexRole.Member, second.User.Role);
        var principal = (await auth.ValidateTokenAsync(second.AccessToken))!;
        // After an external login, the elevation method reported is the sign-in one, not password.
        Assert.Equal(LorrirexElevation.SignInMethod, (await auth.GetElevationAsync(principal, TimeSpan.Zero)).Method);

        // With provisioning turned off, an identity with no linked account is refused instead of
        // creating one.
        var closed = CreateService(new LorrirexHostOptions { AllowExternalAccountProvisioning = false });
        await Refused(() => closed.LoginExternalAsync(request));
    }

    [Fact]
    public async Task ConfiguredAdminNamesBecomeAdmins()
    {
        var auth = CreateService(new LorrirexHostOptions { AdminUserNames = ["root"] });

        // Root is the single configured admin name, and it is the only name returned.
        Assert.Equal("root", Assert.Single(await auth.EnsureAdminAccountsAsync()));
        // The admin account blocks registering Root, again ignoring case.
        await Refused(() => auth.RegisterAsync(new LorrirexRegisterRequest("Root", "Root", Password)));
        // EnsureDefaultAdminAsync reports true here and leaves root able to log in with the given
        // password.
        Assert.True(await auth.EnsureDefaultAdminAsync("root", Password));

        var root = await auth.LoginAsync(new LorrirexLoginRequest("root", Password), Remote);
        var alice = await auth.RegisterAsync(new LorrirexRegisterRequest("alice", "Alice", Password));

        // IsAdmin checks a validated principal, while IsAdminAsync looks up a user id; alice,
        // registered normally, is not an admin.
        Assert.True(auth.IsAdmin((await auth.ValidateTokenAsync(root.AccessToken))!));
        Assert.False(await auth.IsAdminAsync(alice.User.Id));
    }

    [Fact]
    public async Task LoginIsCountedInTheMetrics()
    {
        // The exporter is created before the login so it is listening when the counter is
        // incremented, and it is disposed at the end of the test.
        using var exporter = new PrometheusMetricsExporter();
        var auth = CreateService();
        await auth.RegisterAsync(new LorrirexRegisterRequest("alice", "Alice", Password));
        await auth.LoginAsync(new LorrirexLoginRequest("alice", Password), Remote);

        var text = exporter.Render();

        Assert.Contains("# TYPE lorrirex_auth_logins_total counter\n", text);
        // Only a nonzero leading digit is required rather than exactly 1, so the check does not
        // depend on how many logins the listener saw.
        Assert.Matches("lorrirex_auth_logins_total\\{method=\"password\"\\} [1-9]", text);
    }
}
