/*
 * Covers the account and session endpoints on StandInServer. The tests register, log in, refresh
 * and log out, and check refusals for a wrong password or a missing token. They also check
 * bootstrap contents, closed or full registration, admin names given by "--admin", and listing and
 * revoking sessions. Each test starts its own server, so counts such as two sessions come only
 * from that test's own logins.
 */
namespace Lorrirex.Tests.Server;

public sealed class AuthEndpointTests
{
    [Fact]
    public async Task RegisterLogInRefreshAndLogOut()
    {
        await using var server = await StandInServer.StartAsync();
        var (_, registered) = await server.RegisterAsync("alice");
        var api = server.NewClient();

        // Tokens from LoginAsync are applied to the client by hand; the refreshed access token is
        // set two lines down.
        var login = await api.LoginAsync(new LorrirexLoginRequest("alice", StandInServer.Password, DeviceName: "laptop"));
        var refreshed = await api.RefreshAsync(login.RefreshToken!);
        api.AccessToken = refreshed!.AccessToken;
        Assert.Equal(registered.User.Id, (await api.GetBootstrapAsync()).CurrentUser.Id);

        // Logout kills both the access token and the refresh token returned by the refresh.
        await api.LogoutAsync();
        await Assert.ThrowsAsync<LorrirexUnauthorizedException>(() => api.GetBootstrapAsync().AsTask());
        // A dead refresh token yields null rather than an exception.
        Assert.Null(await api.RefreshAsync(refreshed.RefreshToken!));
    }

    [Fact]
    public async Task WrongPasswordAndMissingTokenAreRefused()
    {
        await using var server = await StandInServer.StartAsync();
        await server.RegisterAsync("alice");
        var api = server.NewClient();

        // A wrong password gets a plain HttpRequestException, while a missing token gets
        // LorrirexUnauthorizedException carrying a server message.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginAsync(new LorrirexLoginRequest("alice", "not-the-password")).AsTask());
        var refused = await Assert.ThrowsAsync<LorrirexUnauthorizedException>(() => api.GetBootstrapAsync().AsTask());
        Assert.NotNull(refused.ServerMessage);
    }

    [Fact]
    public async Task BootstrapListsTheUser()
    {
        await using var server = await StandInServer.StartAsync();
        var (api, auth) = await server.RegisterAsync("alice");

        var bootstrap = await api.GetBootstrapAsync();

        Assert.Equal("alice", bootstrap.CurrentUser.Id);
        Assert.Contains(bootstrap.Users, user => user.Id == "alice");
        Assert.Contains(bootstrap.Devices, device => device.Id == auth.Device.Id);
        Assert.False(bootstrap.IsAdmin);
        // No messages exist yet, so the "messages" sequence is 0.
        Assert.Equal(0, bootstrap.SequenceBySourceEvent["messages"]);
    }

    [Fact]
    public async Task ClosedOrFullRegistrationIsRefused()
    {
        await using var server = await StandInServer.StartAsync();
        await server.RegisterAsync("alice");
        var api = server.NewClient();
        // Kept as a deferred call so the same request can be tried under each setting.
        var register = () => api.RegisterAsync(new LorrirexRegisterRequest("bob", "Bob", StandInServer.Password)).AsTask();

        // Saves a whole new settings object, so fields not named here take their defaults.
        await server.State.Settings.SaveAsync(new LorrirexGlobalSettings { AllowSelfRegistration = false });
        Assert.False((await api.GetServerConfigAsync()).AllowSelfRegistration);
        Assert.Equal("Registration is closed on this server.", (await Assert.ThrowsAsync<HttpRequestException>(register)).Message);

        // alice already holds the only slot, so a cap of 1 makes registration full.
        await server.State.Settings.SaveAsync(new LorrirexGlobalSettings { MaxAccounts = 1 });
        Assert.True((await api.GetServerConfigAsync()).RegistrationFull);
        Assert.Equal("Registration is full on this server.", (await Assert.ThrowsAsync<HttpRequestException>(register)).Message);
    }

    [Fact]
    public async Task AnAdminNameIsClaimedByItsFirstRegistrationOnly()
    {
        await using var server = await StandInServer.StartAsync("--admin", "root", "--admin", "boss");
        var (api, auth) = await server.RegisterAsync("boss");

        Assert.Equal("BOSS", auth.User.DisplayName);
        Assert.True((await api.GetBootstrapAsync()).IsAdmin);
        // A configured admin name can be registered only once.
        await Assert.ThrowsAsync<HttpRequestException>(() => server.RegisterAsync("boss"));
        // The second configured name is granted Admin on its own first registration.
        var (_, root) = await server.RegisterAsync("root");
        Assert.Equal(LorrirexRole.Admin, root.User.Role);
    }

    [Fact]
    public async Task SessionsAreListedAndRevoked()
    {
        await using var server = await StandInServer.StartAsync();
        var (api, _) = await server.RegisterAsync("alice");
        var other = server.NewClient();
        // A second login gives alice a second session alongside the one from registration.
        other.AccessToken = (await other.LoginAsync(new LorrirexLoginRequest("alice", StandInServer.Password))).AccessToken;

        var sessions = await api.ListSessionsAsync();
        Assert.Equal(2, sessions.Count);
        Assert.Single(sessions, session => session.Current);
        // Revoking returns true for the other session and false for an unknown id.
        Assert.True(await api.RevokeSessionAsync(sessions.Single(session => !session.Current).SessionId));
        Assert.False(await api.RevokeSessionAsync("no-such-session"));
        await Assert.ThrowsAsync<LorrirexUnauthorizedException>(() => other.GetBootstrapAsync().AsTask());

        other.AccessToken = (await other.LoginAsync(new LorrirexLoginRequest("alice", StandInServer.Password))).AccessToken;
        // The password change revokes only the other session, and api keeps working afterwards.
        Assert.Single((await api.ChangePasswordAsync(StandInServer.Password, "another-long-secret")).Revoked);
        other.AccessToken = (await other.LoginAsync(new LorrirexLoginRequest("alice", "another-long-secret"))).AccessToken;
        // Revoking all sessions also spares the caller: one is reported revoked and one remains
        // listed.
        Assert.Single((await api.RevokeAllSessionsAsync()).Revoked);
        await Assert.ThrowsAsync<LorrirexUnauthorizedException>(() => other.GetBootstrapAsync().AsTask());
        Assert.Single(await api.ListSessionsAsync());
    }
}
