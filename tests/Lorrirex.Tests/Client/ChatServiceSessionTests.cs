using Lorrirex.Client.Services;
using Lorrirex.Tests.Server;

namespace Lorrirex.Tests.Client;

/// <summary>
/// The sign-in jobs through LorrirexChatService, built as the client host builds it (secure session
/// storage and local stores under LORRIREX_DATA_DIR), against the server stand-in.
/// </summary>
[Collection("LORRIREX_DATA_DIR")]
public sealed class ChatServiceSessionTests : IAsyncLifetime
{
    /// <summary>
    /// Created in the constructor, so LORRIREX_DATA_DIR is already set when any chat service is
    /// built, and disposed last so the folder outlives the server and the services.
    /// </summary>
    private readonly ClientDataDirectory _dataDirectory = new();
    private StandInServer _server = null!;

    public async Task InitializeAsync()
    {
        _server = await StandInServer.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _dataDirectory.Dispose();
    }


    /// <summary>
    /// A string, so the restore test can compare it exactly with what the restarted service
    /// reports.
    /// </summary>
    private string ServerUrl => _server.NewClient().BaseAddress!.AbsoluteUri;

    [Fact]
    public async Task RegisterSignsTheNewUserIn()
    {
        await using var chat = ClientDataDirectory.NewChatService();

        // register: true creates the account and signs in with one call; the last argument is the
        // display name checked below.
        Assert.True(await chat.LoginAsync(ServerUrl, "alice", StandInServer.Password, register: true, "Alice"));

        Assert.True(chat.IsAuthenticated);
        Assert.Equal("Alice", chat.CurrentUser!.DisplayName);
        Assert.Null(chat.ErrorMessage);
    }

    [Fact]
    public async Task SignOutForgetsTheSession()
    {
        await using var chat = ClientDataDirectory.NewChatService();
        await chat.LoginAsync(ServerUrl, "alice", StandInServer.Password, register: true, "Alice");

        await chat.LogoutAsync();

        Assert.False(chat.IsAuthenticated);
        Assert.Null(chat.CurrentUser);
        // A new service over the same data folder, so a false here shows that LogoutAsync removed
        // the saved session and did not just clear the service's memory.
        await using var restarted = ClientDataDirectory.NewChatService();
        await restarted.InitializeAsync();
        Assert.False(restarted.IsAuthenticated);
    }

    [Fact]
    public async Task SignInWithTheRightPassword()
    {
        // The account is made on the server directly, so this LoginAsync exercises sign-in alone;
        // the user name is expected back as the user Id.
        await _server.RegisterAsync("alice");
        await using var chat = ClientDataDirectory.NewChatService();

        Assert.True(await chat.LoginAsync(ServerUrl, "alice", StandInServer.Password, register: false, null));

        Assert.True(chat.IsAuthenticated);
        Assert.Equal("alice", chat.CurrentUser!.Id);
    }

    [Fact]
    public async Task ANewServiceRestoresTheSavedSession()
    {
        // The block disposes the first service before the second is built, so the restore can rely
        // only on what was saved to the data folder.
        await using (var first = ClientDataDirectory.NewChatService())
        {
            await first.LoginAsync(ServerUrl, "alice", StandInServer.Password, register: true, "Alice");
            // A conversation made before restart; the restored service is expected to list exactly
            // this one.
            await first.CreateConversationAsync(ConversationKind.Channel, "general", null, [], []);
        }

        await using var restarted = ClientDataDirectory.NewChatService();
        await restarted.InitializeAsync();

        Assert.True(restarted.IsAuthenticated);
        Assert.Equal("alice", restarted.CurrentUser!.Id);
        Assert.Equal("general", Assert.Single(restarted.Conversations).Title);
        Assert.Equal(ServerUrl, restarted.ServerBaseUrl);
    }

    [Fact]
    public async Task AWrongPasswordShowsTheServersError()
    {
        await _server.RegisterAsync("alice");
        await using var chat = ClientDataDirectory.NewChatService();

        // A rejected sign-in returns false and does not throw; the message is the server's text.
        Assert.False(await chat.LoginAsync(ServerUrl, "alice", "not-the-password", register: false, null));

        Assert.False(chat.IsAuthenticated);
        Assert.Equal("Invalid user name or password.", chat.ErrorMessage);
    }
}
