using Bunit;
using Lorrirex.Client.Services;
using Lorrirex.Tests.Client;
using Lorrirex.Tests.Server;
using Microsoft.Extensions.DependencyInjection;

namespace Lorrirex.Tests.ClientChat;

/// <summary>
/// Alice's client as the client host builds and registers it (LorrirexChatService on secure session
/// storage and local stores under LORRIREX_DATA_DIR, and the services its components inject), against
/// the server stand-in in-process; the other people are library clients. LORRIREX_DATA_DIR is one per
/// process, so every test class that sets it joins the collection "LORRIREX_DATA_DIR" and runs alone.
/// </summary>
public abstract class SignedInChatTests : IAsyncLifetime
{
    private readonly ClientDataDirectory _dataDirectory = new();

    private protected StandInServer Server { get; private set; } = null!;

    protected LorrirexChatService Chat { get; private set; } = null!;

    protected BunitContext Components { get; } = new();

    protected string ServerUrl => Server.NewClient().BaseAddress!.AbsoluteUri;

    public Task InitializeAsync()
    {
        Components.JSInterop.Mode = JSRuntimeMode.Loose;
        Components.Services.AddSingleton<IWindowChrome, NullWindowChrome>();
        Components.Services.AddSingleton<ISessionStorage, SecureSessionStorage>();
        Components.Services.AddSingleton<NotificationSettings>();
        Components.Services.AddSingleton<INotificationService, NullNotificationService>();
        Components.Services.AddSingleton<NotificationCoordinator>();
        Components.Services.AddSingleton<ServerVersionProbe>();
        Components.Services.AddSingleton<IUpdateService, NoOpUpdateService>();
        Components.Services.AddScoped<CallInterop>();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await Components.DisposeAsync();
        if (Chat is not null)
        {
            await Chat.DisposeAsync();
        }

        if (Server is not null)
        {
            await Server.DisposeAsync();
        }

        _dataDirectory.Dispose();
    }

    /// <summary>Starts the stand-in, with settings such as "--Lorrirex:DiscoveryMode", "Invite".</summary>
    protected async Task StartServerAsync(params string[] args) => Server = await StandInServer.StartAsync(args);

    /// <summary>Signs alice in (registering her unless she already is), starting the stand-in first if need be.</summary>
    protected async Task SignInAsync(bool register = true)
    {
        if (Server is null)
        {
            await StartServerAsync();
        }

        Chat = ClientDataDirectory.NewChatService();
        Assert.True(await Chat.LoginAsync(ServerUrl, "alice", StandInServer.Password, register, "Alice"));
        Components.Services.AddSingleton(Chat);
    }

    /// <summary>Waits for a change that arrives on its own (over the socket, or from a background fetch).</summary>
    protected static async Task UntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The change did not arrive in time.");
            await Task.Delay(25);
        }
    }
}
