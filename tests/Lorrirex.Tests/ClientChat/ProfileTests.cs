/*
 * Drives the profile page, the update banner and the routing fallback through bUnit against a
 * signed-in client, checking each change both on screen and where it is stored. Each test signs
 * alice in through the base class, then renders the page with RenderProfile. That helper returns
 * only once the device rows have loaded, so later lookups find them. The page is driven by typing
 * into inputs and clicking buttons found by their trimmed text. The test then waits for the
 * confirmation text and reads the client's current user or the server's stored user to confirm the
 * change stuck.
 */
using AngleSharp.Dom;
using Bunit;
using Bunit.TestDoubles;
using Lorrirex.Client.Components;
using Lorrirex.Client.Components.Pages;
using Lorrirex.Client.Components.Shared;
using Lorrirex.Client.Services;
using Lorrirex.Tests.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace Lorrirex.Tests.ClientChat;

/// <summary>The profile page (name, picture, password, devices, blocked people, notifications), the update banner and the not-found page.</summary>
[Collection("LORRIREX_DATA_DIR")]
public sealed class ProfileTests : SignedInChatTests
{
    /// <summary>
    /// The name is checked in two places: the client's cached current user and the user record the
    /// server holds.
    /// </summary>
    [Fact]
    public async Task TheDisplayNameIsSaved()
    {
        await SignInAsync();
        var profile = RenderProfile();

        // The first element with the input class is taken to be the display-name field.
        await profile.InvokeAsync(() => profile.Find("input.lorrirex-input").Input("Alice Anders"));
        await profile.InvokeAsync(() => Button(profile, "Save changes").Click());

        profile.WaitForAssertion(() => Assert.Contains("Saved.", profile.Markup));
        Assert.Equal("Alice Anders", Chat.CurrentUser!.DisplayName);
        Assert.Equal("Alice Anders", (await Server.State.Users.GetUserAsync("alice"))!.DisplayName);
    }

    [Fact]
    public async Task TheOwnPictureIsCheckedSetAndRemoved()
    {
        await SignInAsync();
        var profile = RenderProfile();

        // 6 * 1024 * 1024 = 6,291,456 bytes, which the page reports as 6 MB against its 5 MB
        // limit; AvatarVersion staying null shows the upload was refused before reaching the
        // account.
        profile.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[6 * 1024 * 1024], "big.png", contentType: "image/png"));
        profile.WaitForAssertion(() => Assert.Contains("big.png is too large (6 MB). The limit is 5 MB.", profile.Markup));
        Assert.Null(Chat.CurrentUser!.AvatarVersion);

        profile.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary([1, 2, 3], "me.png", contentType: "image/png"));
        // A small file is accepted and shown as a data URL whose type is image/jpeg, though it was
        // uploaded as image/png.
        profile.WaitForAssertion(() => Assert.Equal("data:image/jpeg;base64,AQID", profile.Find(".lorrirex-profile-avatar img").GetAttribute("src")));
        Assert.DoesNotContain("too large", profile.Markup);

        await profile.InvokeAsync(() => Button(profile, "Remove photo").Click());
        profile.WaitForAssertion(() => Assert.Empty(profile.FindAll(".lorrirex-profile-avatar img")));
        Assert.Null((await Server.State.Users.GetUserAsync("alice"))!.AvatarVersion);
    }

    [Fact]
    public async Task ThePasswordChangesOnlyWhenTheNewOnesMatch()
    {
        await SignInAsync();
        // A second session named "phone" gives the password change another device to sign out,
        // which the success message counts.
        await Server.NewClient().LoginAsync(new LorrirexLoginRequest("alice", StandInServer.Password, DeviceName: "phone"));
        var profile = RenderProfile();

        // The password inputs are addressed by position: 0 is the current password, 1 the new one
        // and 2 its repeat.
        var password = (int index, string value) => profile.InvokeAsync(() => profile.FindAll("input[type=password]")[index].Input(value));
        await password(0, StandInServer.Password);
        await password(1, "new-password-1");
        await password(2, "new-password-2");
        // While the two new passwords differ, the button stays disabled; typing the matching
        // repeat enables it.
        Assert.True(Button(profile, "Change password").HasAttribute("disabled"));
        await password(2, "new-password-1");
        Assert.False(Button(profile, "Change password").HasAttribute("disabled"));
        // The change is sent by submitting the form rather than by clicking the button.
        await profile.InvokeAsync(() => profile.Find("form").Submit());

        profile.WaitForAssertion(() => Assert.Contains("Password changed. One other device was signed out.", profile.Markup));
        // A fresh client signing in with the new password is the final check that the server
        // stored it.
        await Server.NewClient().LoginAsync(new LorrirexLoginRequest("alice", "new-password-1"));
    }

    [Fact]
    public async Task OwnDevicesAreListedAndSignedOut()
    {
        await SignInAsync();
        await Server.NewClient().LoginAsync(new LorrirexLoginRequest("alice", StandInServer.Password, DeviceName: "phone"));
        await Server.NewClient().LoginAsync(new LorrirexLoginRequest("alice", StandInServer.Password, DeviceName: "tablet"));
        var profile = RenderProfile();
        // Names are sorted so the check does not depend on the order the page lists sessions in;
        // DeviceInfoName is the current session's own name.
        var devices = () => profile.FindAll(".lorrirex-session-name").Select(name => name.TextContent).Order();
        profile.WaitForAssertion(() => Assert.Equal(["phone", "tablet", DeviceInfoName], devices()));

        // The row overload of Button scopes the search to the "phone" row, so its own Sign out
        // button is the one clicked.
        await profile.InvokeAsync(() => Button(profile.FindAll(".lorrirex-session-row").Single(row => row.TextContent.Contains("phone")), "Sign out").Click());
        profile.WaitForAssertion(() => Assert.Equal(["tablet", DeviceInfoName], devices()));
        Assert.Contains("That device was signed out.", profile.Markup);

        await profile.InvokeAsync(() => Button(profile, "Sign out all other devices").Click());
        profile.WaitForAssertion(() => Assert.Equal([DeviceInfoName], devices()));
        Assert.Contains("One other device was signed out.", profile.Markup);
    }

    [Fact]
    public async Task InInviteModeBlockedPeopleAreListedAndUnblocked()
    {
        // Invite mode is set before anyone registers; bob and carol each request alice as a
        // contact and alice blocks both through her library client.
        await StartServerAsync("--Lorrirex:DiscoveryMode", "Invite");
        var (alice, _) = await Server.RegisterAsync("alice");
        foreach (var name in new[] { "bob", "carol" })
        {
            await (await Server.RegisterAsync(name)).Api.RequestContactAsync("alice");
            await alice.BlockContactAsync(name);
        }

        // alice already exists from the registration above, so the client only signs in.
        await SignInAsync(register: false);
        var profile = RenderProfile();
        // Blocked people share the session-row markup with devices, so rows are told apart by
        // their Unblock button.
        var blocked = () => profile.FindAll(".lorrirex-session-row").Where(row => row.TextContent.Contains("Unblock")).Select(row => row.QuerySelector(".lorrirex-session-name")!.TextContent);
        Assert.Equal(["BOB", "CAROL"], blocked().Order());

        await profile.InvokeAsync(() => Button(profile.FindAll(".lorrirex-session-row").Single(row => row.TextContent.Contains("BOB")), "Unblock").Click());

        profile.WaitForAssertion(() => Assert.Equal(["CAROL"], blocked()));
        // The server side agrees: alice's contact list then holds exactly one entry, carol.
        Assert.Equal("carol", Assert.Single(await alice.ListContactsAsync()).User.Id);
    }

    [Fact]
    public async Task NotificationSettingsAndTheTestNotification()
    {
        await SignInAsync();
        var pings = 0;
        // Each SoundRequested event counts as one ping, so the count shows whether the in-app
        // sound was asked for.
        Components.Services.GetRequiredService<NotificationCoordinator>().SoundRequested += () => pings++;
        var profile = RenderProfile();
        // Toggle 0 switches notifications as a whole and toggle 1 switches sound, as the
        // assertions on Enabled and Sound below show.
        var toggle = (int index) => profile.FindAll(".lorrirex-toggle-row input[type=checkbox]")[index];

        await profile.InvokeAsync(() => Button(profile, "Send a test notification").Click());
        profile.WaitForAssertion(() => Assert.Contains("the in-app ping played if sound is on.", profile.Markup));
        Assert.Equal(1, pings);

        await profile.InvokeAsync(() => toggle(1).Change(false));
        await profile.InvokeAsync(() => Button(profile, "Send a test notification").Click());
        // With sound off, a second test notification leaves the count at 1.
        Assert.Equal(1, pings);
        // A fresh NotificationSettings reads the change, so the setting is stored beyond the
        // rendered page's instance.
        Assert.False(new NotificationSettings().Sound);

        await profile.InvokeAsync(() => toggle(0).Change(false));
        // With notifications off, the sound toggle is disabled.
        Assert.True(toggle(1).HasAttribute("disabled"));
        Assert.False(new NotificationSettings().Enabled);
    }

    [Fact]
    public async Task TheUpdateBannerFollowsTheServersVersionAnswer()
    {
        // The lambda mapped below captures this variable, so reassigning it later changes what the
        // endpoint answers.
        var answer = new LorrirexVersionResponse("99.0.0", "99.0.0", LorrirexVersion.Protocol, MinimumClientVersion: "", LatestClientVersion: "99.0.0");
        await using var versionServer = WebApplication.CreateSlimBuilder().Build();
        // Port 0 lets the OS choose a free port; the address read back after start is the one
        // saved in the session.
        versionServer.Urls.Add("http://127.0.0.1:0");
        versionServer.MapGet("api/v1/version", () => answer);
        await versionServer.StartAsync();
        // The saved session gives the banner the server address its version probe asks.
        await new SecureSessionStorage().SaveAsync(new LorrirexSessionData(versionServer.Urls.Single(), "token", "alice", "alice", "device", ""));

        var available = Components.Render<UpdateBanner>();
        available.WaitForAssertion(() => Assert.Contains("Lorrirex 99.0.0 is available.", available.Markup));
        await available.InvokeAsync(() => available.Find(".lorrirex-update-dismiss").Click());
        // Dismissing an available update removes the whole banner.
        Assert.Empty(available.Markup);

        answer = answer with { MinimumClientVersion = "98.0.0" };
        // A new render probes again and now sees a minimum client version of 98.0.0, which turns
        // the notice into a required update with no dismiss button.
        var required = Components.Render<UpdateBanner>();
        required.WaitForAssertion(() => Assert.Contains("Update required", required.Markup));
        Assert.Contains("This server requires Lorrirex 98.0.0 or newer.", required.Markup);
        Assert.Empty(required.FindAll(".lorrirex-update-dismiss"));
    }

    [Fact]
    public async Task AnUnknownAddressShowsTheNotFoundPage()
    {
        await SignInAsync();
        // Navigating to an unmatched path before rendering Routes makes the router fall through to
        // its not-found content.
        Components.Services.GetRequiredService<BunitNavigationManager>().NavigateTo("no/such/page");

        var app = Components.Render<Routes>();

        app.WaitForAssertion(() => Assert.Contains("Sorry, the content you are looking for does not exist.", app.Markup));
    }

    /// <summary>The profile page once it has listed the devices, which it loads after its first render.</summary>
    private IRenderedComponent<Profile> RenderProfile()
    {
        var profile = Components.Render<Profile>();
        profile.WaitForElement(".lorrirex-session-row");
        return profile;
    }

    /// <summary>
    /// The name the current device reports, expected as the name of the test's own session.
    /// </summary>
    private static string DeviceInfoName => Microsoft.Maui.Devices.DeviceInfo.Current.Name;

    /// <summary>
    /// Single throws unless exactly one button carries the trimmed text, so a missing or duplicated
    /// label fails the test.
    /// </summary>
    private static IElement Button(IRenderedComponent<Profile> profile, string text) =>
        profile.FindAll("button").Single(button => button.TextContent.Trim() == text);

    private static IElement Button(IElement row, string text) =>
        row.QuerySelectorAll("button").Single(button => button.TextContent.Trim() == text);
}
