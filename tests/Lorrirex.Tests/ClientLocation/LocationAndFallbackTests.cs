/*
 * Runs two chat services side by side against StandInServer to check live location sharing, the
 * cached view after the server stops and text delivery over the LAN transport. Each test builds
 * its services through NewChatService, which writes the LAN environment variables right before
 * building, since they are read only then. DirectChatAsync signs both users in and waits until bob
 * also holds the direct conversation alice opened. Tests that stop the server dispose it
 * themselves and clear the field, and DisposeAsync then skips it and clears the three environment
 * variables.
 */
using System.Net;
using System.Net.Sockets;
using Lorrirex.Client.Services;
using Lorrirex.Tests.Client;
using Lorrirex.Tests.Server;

namespace Lorrirex.Tests.ClientLocation;

/// <summary>
/// Location sharing and the LAN fallback through two LorrirexChatService instances, built as the
/// client host builds them, against the server stand-in. The position comes from LORRIREX_LOCATION,
/// the LAN port and peers from LORRIREX_LAN_PORT and LORRIREX_LAN_PEERS (read when a service is built).
/// </summary>
[Collection("LORRIREX_DATA_DIR")]
public sealed class LocationAndFallbackTests : IAsyncLifetime
{
    private readonly ClientDataDirectory _dataDirectory = new();
    /// <summary>
    /// Nullable because some tests stop the server mid-test and set this to null so DisposeAsync
    /// does not dispose it again.
    /// </summary>
    private StandInServer? _server;
    private string _serverUrl = null!;

    public async Task InitializeAsync()
    {
        // Set before any service is built, so every service built here reports this position when
        // sharing.
        Environment.SetEnvironmentVariable("LORRIREX_LOCATION", "48.8738,2.2950");
        _server = await StandInServer.StartAsync();
        _serverUrl = _server.NewClient().BaseAddress!.AbsoluteUri;
    }

    public async Task DisposeAsync()
    {
        if (_server is not null)
        {
            await _server.DisposeAsync();
        }

        foreach (var name in new[] { "LORRIREX_LOCATION", "LORRIREX_LAN_PORT", "LORRIREX_LAN_PEERS" })
        {
            Environment.SetEnvironmentVariable(name, null);
        }

        _dataDirectory.Dispose();
    }

    private static LorrirexChatService NewChatService(int lanPort = 0, int peerPort = 0)
    {
        Environment.SetEnvironmentVariable("LORRIREX_LAN_PORT", lanPort.ToString());
        Environment.SetEnvironmentVariable("LORRIREX_LAN_PEERS", peerPort == 0 ? null : $"127.0.0.1:{peerPort}");
        return ClientDataDirectory.NewChatService();
    }

    /// <summary>Signs alice and bob in, one after the other, and opens a direct chat both of them hold.</summary>
    private async Task<string> DirectChatAsync(LorrirexChatService alice, LorrirexChatService bob)
    {
        Assert.True(await alice.LoginAsync(_serverUrl, "alice", StandInServer.Password, register: true, "Alice"));
        Assert.True(await bob.LoginAsync(_serverUrl, "bob", StandInServer.Password, register: true, "Bob"));
        // Creating the conversation makes it alice's active one, which is how its id is read back.
        await alice.CreateConversationAsync(ConversationKind.Direct, null, null, ["bob"], []);
        var conversationId = alice.ActiveConversationId!;
        await EventuallyAsync(() => bob.Conversations.Any(conversation => conversation.Id == conversationId));
        return conversationId;
    }

    private static async Task EventuallyAsync(Func<bool> condition, int seconds = 10)
    {
        // Polls every 100 ms, at most seconds * 10 times, then checks once more so a condition
        // still false fails the test.
        for (var waited = 0; waited < seconds * 10 && !condition(); waited++)
        {
            await Task.Delay(100);
        }

        Assert.True(condition());
    }

    private static (int, int) TwoFreeLoopbackPorts()
    {
        // Both listeners are started before either stops, so the OS hands out two different ports.
        var first = new TcpListener(IPAddress.Loopback, 0);
        var second = new TcpListener(IPAddress.Loopback, 0);
        first.Start();
        second.Start();
        var ports = (((IPEndPoint)first.LocalEndpoint).Port, ((IPEndPoint)second.LocalEndpoint).Port);
        first.Stop();
        second.Stop();
        return ports;
    }

    /// <summary>
    /// A refused connection surfaces as SocketException and means nothing listens on the port yet.
    /// </summary>
    private static bool IsListening(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    [Fact]
    public async Task ASharedLocationIsLiveForTheOtherMemberUntilTheShareStops()
    {
        await using var alice = NewChatService();
        await using var bob = NewChatService();
        var conversationId = await DirectChatAsync(alice, bob);

        Assert.True(await bob.StartLocationSharingAsync(conversationId, TimeSpan.FromHours(1)));

        await EventuallyAsync(() => alice.GetLiveLocations(conversationId).Count == 1);
        var location = Assert.Single(alice.GetLiveLocations(conversationId));
        Assert.Equal(("bob", 48.8738, 2.2950), (location.UserId, location.Latitude, location.Longitude));
        // The share lasts one hour, so its end must lie more than 59 minutes ahead.
        Assert.True(location.SharingUntil > DateTimeOffset.UtcNow.AddMinutes(59));

        bob.StopLocationSharing();

        Assert.False(bob.IsSharingLocation);
        // Stopping is immediate on bob's side, while alice's view empties only once the stop
        // reaches her.
        await EventuallyAsync(() => alice.GetLiveLocations(conversationId).Count == 0);
    }

    [Fact]
    public async Task SignedInWhileTheServerIsStoppedTheCachedConversationsAndHistoryShow()
    {
        await using var alice = NewChatService();
        string conversationId;
        // bob is disposed before the server stops, leaving only his saved session and cached data
        // behind.
        await using (var bob = NewChatService())
        {
            conversationId = await DirectChatAsync(alice, bob);
            await alice.SendMessageAsync("sent before the outage");
            bob.SelectConversation(conversationId);
            await EventuallyAsync(() => bob.ActiveMessages.Any(message => message.Content == "sent before the outage"));
        }

        await _server!.DisposeAsync();
        _server = null;
        // Bob signed in last, so the data folder's session is his.
        await using var restartedBob = NewChatService();
        // With the server gone, initializing restores conversations and history from the local
        // cache.
        await restartedBob.InitializeAsync();

        // A direct conversation is titled with the other member's display name, "Alice" for bob.
        Assert.Equal("Alice", restartedBob.DisplayTitle(Assert.Single(restartedBob.Conversations)));
        Assert.Equal(conversationId, restartedBob.ActiveConversationId);
        await EventuallyAsync(() => restartedBob.ActiveMessages.Any(message => message.Content == "sent before the outage"));
    }

    [Fact]
    public async Task WithTheServerStoppedATextArrivesOverLan()
    {
        // Each service listens on its own port and names the other's port as its single LAN peer.
        var (alicePort, bobPort) = TwoFreeLoopbackPorts();
        await using var alice = NewChatService(alicePort, bobPort);
        await using var bob = NewChatService(bobPort, alicePort);
        var conversationId = await DirectChatAsync(alice, bob);
        // Selecting the conversation makes bob's ActiveMessages show the incoming text.
        bob.SelectConversation(conversationId);

        await _server!.DisposeAsync();
        _server = null;
        // Bob's fallback transports start a while after his socket is lost; alice's start as she sends.
        await EventuallyAsync(() => IsListening(bobPort), seconds: 25);
        await alice.SendMessageAsync("hello over the LAN");

        await EventuallyAsync(() => bob.ActiveMessages.Any(message => message.Content == "hello over the LAN"));
        // The Route records that the message came over the LAN and not through the server.
        Assert.Equal(MessageRoute.Lan, bob.ActiveMessages.Single(message => message.Content == "hello over the LAN").Route);
    }
}
