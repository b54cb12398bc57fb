/*
 * Exercises the admin endpoints against a StandInServer started with "--admin root". The tests
 * cover refusals for non-admins, password elevation once a sign-in has aged past ReauthMinutes,
 * suspension and session revocation, and lockout unlock. They also cover audit filtering with
 * cursor paging, settings patches and the overview counts. Each test registers accounts through
 * server.RegisterAsync, which returns an API client and the auth result. Some tests reach into
 * server.State to age sessions or save settings directly.
 */
namespace Lorrirex.Tests.Server;

public sealed class AdminTests
{
    [Fact]
    public async Task ANonAdminIsRefused()
    {
        // "--admin root" makes only the account registered as "root" a configured admin.
        await using var server = await StandInServer.StartAsync("--admin", "root");
        var (bob, _) = await server.RegisterAsync("bob");

        // The exact type: a plain refusal, not a request to confirm it is you.
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.GetAdminOverviewAsync().AsTask());
        // Elevation is refused even with the right password, because bob is not an admin.
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.ElevateAsync(StandInServer.Password).AsTask());
    }

    [Fact]
    public async Task AChangeNeedsElevationOnceTheSignInIsNoLongerRecent()
    {
        await using var server = await StandInServer.StartAsync("--admin", "root");
        var (root, rootAuth) = await server.RegisterAsync("root");
        var (_, bob) = await server.RegisterAsync("bob");
        // A sign-in counts as elevation for ReauthMinutes; this one is made an hour old.
        foreach (var session in await server.State.Sessions.ListForUserAsync(rootAuth.User.Id))
        {
            // Backdating every root session by an hour puts the sign-in past the 10-minute
            // ReauthMinutes reported in the overview test.
            await server.State.Sessions.SaveAsync(session with { CreatedAt = DateTimeOffset.UtcNow.AddHours(-1) });
        }

        // The change is refused with a reauth exception naming the password method, not with a
        // plain HTTP error.
        var refused = await Assert.ThrowsAsync<LorrirexReauthRequiredException>(() => root.SetUserRoleAsync(bob.User.Id, LorrirexRole.Admin).AsTask());
        Assert.Equal(LorrirexElevation.PasswordMethod, refused.Method);
        Assert.False((await root.GetElevationAsync()).Elevated);
        // A wrong password fails elevation with a plain HttpRequestException and grants nothing.
        await Assert.ThrowsAsync<HttpRequestException>(() => root.ElevateAsync("not-the-password").AsTask());

        var elevation = await root.ElevateAsync(StandInServer.Password);
        Assert.True(elevation.Elevated);
        // Until lies more than 9 minutes ahead, which fits a 10-minute window counted from this
        // elevation.
        Assert.True(elevation.Until > DateTimeOffset.UtcNow.AddMinutes(9));
        var promoted = await root.SetUserRoleAsync(bob.User.Id, LorrirexRole.Admin);
        Assert.Equal(LorrirexRole.Admin, promoted.Role);
        // UpdatedAt moves past the registration snapshot, showing the stored user was rewritten.
        Assert.True(promoted.UpdatedAt > bob.User.UpdatedAt);
        // Filters by action, actor root and target bob; the entry's detail is the new role name.
        var audit = await root.QueryAdminAuditAsync(AuditActions.RoleChanged, rootAuth.User.Id, bob.User.Id, null);
        Assert.Equal("Admin", Assert.Single(audit.Items).Detail);
        // The refused attempt earlier left exactly one AdminDenied entry for the same actor and
        // target.
        Assert.Single((await root.QueryAdminAuditAsync(AuditActions.AdminDenied, rootAuth.User.Id, bob.User.Id, null)).Items);
    }

    [Fact]
    public async Task SuspendRevokesTheUsersSessionsAndTheDetailStillListsThem()
    {
        await using var server = await StandInServer.StartAsync("--admin", "root");
        var (root, rootAuth) = await server.RegisterAsync("root");
        var (bobApi, bob) = await server.RegisterAsync("bob");

        var suspended = await root.AdminSetUserStatusAsync(bob.User.Id, UserStatus.Suspended);

        Assert.Equal(UserStatus.Suspended, suspended.User.Status);
        // Bob had only the session from registration, and that is the one reported revoked.
        var revoked = Assert.Single(suspended.Revoked);
        // Bob's existing token stops working at once.
        await Assert.ThrowsAsync<LorrirexUnauthorizedException>(() => bobApi.GetBootstrapAsync().AsTask());
        var detail = await root.GetAdminUserAsync(bob.User.Id);
        // The detail still lists the revoked session, now with RevokedAt set, instead of dropping
        // it.
        var session = Assert.Single(detail.Sessions);
        Assert.Equal(revoked.SessionId, session.SessionId);
        Assert.NotNull(session.RevokedAt);
        Assert.Equal(bob.Device.Id, Assert.Single(detail.Devices).Id);
        Assert.Contains(detail.RecentAudit, entry => entry.Action == AuditActions.AdminAction && entry.Detail == "status-suspended");
        // The admin's own account is managed from their profile, not here.
        await Assert.ThrowsAsync<HttpRequestException>(() => root.AdminSetUserStatusAsync(rootAuth.User.Id, UserStatus.Suspended).AsTask());
        // The same self-protection applies to a role change.
        await Assert.ThrowsAsync<HttpRequestException>(() => root.SetUserRoleAsync(rootAuth.User.Id, LorrirexRole.Member).AsTask());
    }

    [Fact]
    public async Task UnlockClearsTheLockoutOfTheUsersName()
    {
        await using var server = await StandInServer.StartAsync("--admin", "root");
        var (root, _) = await server.RegisterAsync("root");
        // A mixed-case name; the login below uses it exactly, while the user id is asserted not to
        // be its lower-case form.
        var (_, bob) = await server.RegisterAsync("Bob.Smith");
        var api = server.NewClient();
        // Five wrong passwords in a row lock the name.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginAsync(new LorrirexLoginRequest("Bob.Smith", "not-the-password")).AsTask());
        }

        // Once locked, even the right password is refused.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginAsync(new LorrirexLoginRequest("Bob.Smith", StandInServer.Password)).AsTask());
        // Because the id is not "bob.smith", unlocking by id must still clear the lockout recorded
        // against the login name.
        Assert.NotEqual("bob.smith", bob.User.Id);
        await root.AdminUnlockAsync(bob.User.Id);
        Assert.Equal(bob.User.Id, (await api.LoginAsync(new LorrirexLoginRequest("Bob.Smith", StandInServer.Password))).User.Id);
    }

    [Fact]
    public async Task AuditIsFilteredAndPagedByCursor()
    {
        await using var server = await StandInServer.StartAsync("--admin", "root");
        var (root, _) = await server.RegisterAsync("root");
        var (_, bob) = await server.RegisterAsync("bob");
        // Three fresh logins. Pages of 2 then 1 show that registration added no LoginSucceeded
        // entry for bob.
        for (var login = 0; login < 3; login++)
        {
            await server.NewClient().LoginAsync(new LorrirexLoginRequest("bob", StandInServer.Password));
        }

        // With limit 2, the first page is full and returns a cursor; the second holds the one
        // remaining entry, and its null cursor marks the end.
        var first = await root.QueryAdminAuditAsync(AuditActions.LoginSucceeded, bob.User.Id, null, null, limit: 2);
        var second = await root.QueryAdminAuditAsync(AuditActions.LoginSucceeded, bob.User.Id, null, first.NextCursor, limit: 2);

        Assert.Equal(2, first.Items.Count);
        Assert.NotNull(first.NextCursor);
        Assert.Single(second.Items);
        Assert.Null(second.NextCursor);
        var ids = first.Items.Concat(second.Items).Select(entry => entry.Id).ToArray();
        // Ids across both pages come newest first.
        Assert.Equal(ids.OrderDescending(), ids);
        Assert.All(first.Items.Concat(second.Items), entry => Assert.Equal((AuditActions.LoginSucceeded, bob.User.Id), (entry.Action, entry.ActorUserId)));
        // An unparsable cursor is rejected rather than read as a fresh start.
        await Assert.ThrowsAsync<HttpRequestException>(() => root.QueryAdminAuditAsync(null, null, null, "not a cursor").AsTask());
    }

    [Fact]
    public async Task SettingsPatchWithZeroClearsACap()
    {
        await using var server = await StandInServer.StartAsync("--admin", "root");
        var (root, _) = await server.RegisterAsync("root");

        // Sets two fields. The later patch touches only MaxAccounts, so ChannelCreation must
        // survive it.
        await root.PatchGlobalSettingsAsync(new LorrirexGlobalSettingsPatch(ChannelCreation: CreationPolicy.AdminsOnly, MaxAccounts: 5));
        Assert.Equal(5, (await root.GetAdminOverviewAsync()).Registration.Status.MaxAccounts);
        // A cap of 0 in a patch clears the cap, so the result reports MaxAccounts as null.
        var cleared = await root.PatchGlobalSettingsAsync(new LorrirexGlobalSettingsPatch(MaxAccounts: 0));

        Assert.Null(cleared.MaxAccounts);
        Assert.Equal(CreationPolicy.AdminsOnly, cleared.ChannelCreation);
        Assert.Equal(cleared, await root.GetGlobalSettingsAsync());
        // With the cap cleared, registration is not reported full.
        Assert.False((await server.NewClient().GetServerConfigAsync()).RegistrationFull);
    }

    [Fact]
    public async Task OverviewAndPeopleListCountFromTheStores()
    {
        await using var server = await StandInServer.StartAsync("--admin", "root");
        var (root, _) = await server.RegisterAsync("root");
        await server.RegisterAsync("bob");
        var (_, carol) = await server.RegisterAsync("carol");
        await root.AdminSetUserStatusAsync(carol.User.Id, UserStatus.Suspended);

        var overview = await root.GetAdminOverviewAsync();
        // Worked counts: root, bob and carol registered and carol was suspended, giving 2 active
        // and 1 suspended. Only root is an admin, all three signed up today, and ReauthMinutes is
        // 10.
        Assert.Equal((2, 1, 1, 3, 10), (overview.ActiveUsers, overview.SuspendedUsers, overview.Admins, overview.SignUpsToday, overview.ReauthMinutes));
        Assert.Equal(3, overview.Registration.Status.Accounts);

        // Arguments in order: search text, status, role, sort-by-created flag, descending flag,
        // page 1, page size 50.
        var admins = await root.QueryAdminUsersAsync(null, null, LorrirexRole.Admin, false, false, 1, 50);
        Assert.True(Assert.Single(admins.Items).IsConfiguredAdmin);
        // "ca" plus the Suspended filter matches only carol.
        var suspended = await root.QueryAdminUsersAsync("ca", UserStatus.Suspended, null, false, false, 1, 50);
        Assert.Equal(carol.User.Id, Assert.Single(suspended.Items).User.Id);
        // Total counts all three users even with a page size of 2; newest first puts carol,
        // registered last, at index 0.
        var newestFirst = await root.QueryAdminUsersAsync(null, null, null, sortByCreated: true, descending: true, page: 1, pageSize: 2);
        Assert.Equal((3, carol.User.Id), (newestFirst.Total, newestFirst.Items[0].User.Id));
    }
}
