using Bunit;
using Lorrirex.Client.Components.Admin;
using Lorrirex.Client.Components.Pages.Admin;
using Lorrirex.Client.Services;
using Lorrirex.Tests.Client;
using Lorrirex.Tests.Server;
using Microsoft.Extensions.DependencyInjection;

namespace Lorrirex.Tests.ClientAdmin;

/// <summary>
/// The admin console's sections rendered with bUnit over LorrirexChatService and AdminApi as the host
/// registers them, signed in as the configured admin of the server stand-in.
/// </summary>
[Collection("LORRIREX_DATA_DIR")]
public sealed class AdminConsoleTests : IAsyncLifetime
{
    /// <summary>
    /// Set up first, so the data folder exists before InitializeAsync builds the chat service.
    /// </summary>
    private readonly ClientDataDirectory _dataDirectory = new();
    private readonly BunitContext _context = new();
    private StandInServer _server = null!;
    private LorrirexChatService _chat = null!;

    public async Task InitializeAsync()
    {
        // alice is named admin at startup, so her later registration through the client gives the
        // one admin counted in the overview.
        _server = await StandInServer.StartAsync("--admin", "alice");
        // The cap of 5 is the denominator: 2 accounts out of 5 shows as "2 / 5" and as a meter
        // width of 2 / 5 = 40%.
        await _server.State.Settings.SaveAsync(LorrirexGlobalSettings.Default with { MaxAccounts = 5 });
        // bob is the second active account, alongside alice.
        await _server.RegisterAsync("bob");
        _chat = ClientDataDirectory.NewChatService();
        await _chat.LoginAsync(_server.NewClient().BaseAddress!.AbsoluteUri, "alice", StandInServer.Password, register: true, "Alice");
        // Singletons, so every rendered component gets this already signed-in instance.
        _context.Services.AddSingleton(_chat);
        _context.Services.AddSingleton(new AdminApi(_chat));
    }

    public async Task DisposeAsync()
    {
        // The context goes first, so no component is still using the chat service or the server
        // when they are disposed.
        await _context.DisposeAsync();
        await _chat.DisposeAsync();
        await _server.DisposeAsync();
        _dataDirectory.Dispose();
    }

    [Fact]
    public void OverviewShowsTheCountsAndTheAccountCap()
    {
        var overview = _context.Render<OverviewSection>();

        // The stats arrive after an asynchronous load, so this waits until at least one is
        // rendered.
        overview.WaitForAssertion(() => Assert.NotEmpty(overview.FindAll(".lorrirex-stat")), TimeSpan.FromSeconds(10));
        // Maps each stat's label to its value; ToDictionary throws if two stats share a label.
        var stats = overview.FindAll(".lorrirex-stat").ToDictionary(
            stat => stat.QuerySelector(".lorrirex-stat-label")!.TextContent, stat => stat.QuerySelector(".lorrirex-stat-value")!.TextContent);
        Assert.Equal(("2", "1"), (stats["Active accounts"], stats["Admins"]));
        Assert.Contains("2 / 5", overview.Markup);
        Assert.Equal("width:40%", overview.Find(".lorrirex-meter span").GetAttribute("style"));
    }

    [Fact]
    public async Task SettingsAreSavedAfterConfirmingItsYouAndAnEmptyCapClearsIt()
    {
        // Alice's sign-in no longer counts as a recent confirmation.
        foreach (var session in await _server.State.Sessions.ListForUserAsync(_chat.CurrentUser!.Id))
        {
            // Every one of alice's sessions is saved back aged by an hour.
            await _server.State.Sessions.SaveAsync(session with { CreatedAt = DateTimeOffset.UtcNow.AddHours(-1) });
        }

        // The "settings" section parameter opens the settings page inside the shell.
        var shell = _context.Render<AdminShell>(parameters => parameters.Add(component => component.Section, "settings"));
        shell.WaitForAssertion(() => Assert.NotEmpty(shell.FindAll(".lorrirex-admin-main select")), TimeSpan.FromSeconds(10));
        // Find and act in one renderer call: the chat service may re-render the shell in between.
        await shell.InvokeAsync(() => shell.FindAll(".lorrirex-admin-main select")[0].Change(nameof(CreationPolicy.AdminsOnly)));
        // An empty cap is expected to clear MaxAccounts to null, not to set it to zero.
        await shell.InvokeAsync(() => shell.Find(".lorrirex-admin-main input[placeholder='No limit']").Input(string.Empty));
        await shell.InvokeAsync(() => shell.Find(".lorrirex-admin-main .lorrirex-btn-accent").Click());

        // Input throws until the password modal exists, so wrapping it in WaitForAssertion retries
        // until the save has asked for confirmation.
        shell.WaitForAssertion(() => shell.Find(".lorrirex-modal input[type=password]").Input("not-the-password"), TimeSpan.FromSeconds(10));
        await shell.InvokeAsync(() => shell.Find(".lorrirex-modal .lorrirex-btn-accent").Click());
        // A wrong password keeps the modal open and shows the server's sign-in error.
        shell.WaitForAssertion(() => Assert.Equal("Invalid user name or password.", shell.Find(".lorrirex-admin-error").TextContent), TimeSpan.FromSeconds(10));
        await shell.InvokeAsync(() => shell.Find(".lorrirex-modal input[type=password]").Input(StandInServer.Password));
        await shell.InvokeAsync(() => shell.Find(".lorrirex-modal .lorrirex-btn-accent").Click());

        shell.WaitForAssertion(() => Assert.Contains("Saved.", shell.Markup), TimeSpan.FromSeconds(10));
        Assert.Empty(shell.FindAll(".lorrirex-modal"));
        // Read from the server's state, so the check covers what was stored and not only what the
        // page shows.
        var saved = await _server.State.Settings.GetAsync();
        Assert.Equal((CreationPolicy.AdminsOnly, null), (saved.ChannelCreation, saved.MaxAccounts));
    }
}
