/*
 * Exercises LanMessageTransport directly on loopback: delivery to a user reached through a static
 * peer, and refusal of discovery beacons that fail signature or age checks. Options builds every
 * transport with AutoStart off, so each test calls ActivateAsync itself, and discovery runs only
 * when a discovery port is passed. Ports come from short-lived probes, and beacons are hand-built,
 * signed and sent over UDP to the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lorrirex;

namespace Lorrirex.Tests.Lan;

public sealed class LanMessageTransportTests
{
    [Fact]
    public async Task StaticPeerOnLoopbackCarriesAnEnvelopeToItsUserOnly()
    {
        // bob needs a known port so alice's static peer can name it; alice listens on port 0.
        var bobPort = FreeTcpPort();
        await using var bob = new LanMessageTransport(Options("bob", listenPort: bobPort));
        await using var alice = new LanMessageTransport(Options("alice", peers: [new LanStaticPeer("127.0.0.1", bobPort, UserId: "bob")]));
        // Continuations run asynchronously so the awaiting test does not resume inside the
        // transport's receive handler.
        var received = new TaskCompletionSource<MessageReceivedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        bob.MessageReceived += (_, args, _) =>
        {
            received.TrySetResult(args);
            return ValueTask.CompletedTask;
        };

        // AutoStart is off, so nothing listens or connects until ActivateAsync.
        Assert.True(await bob.ActivateAsync());
        Assert.True(await alice.ActivateAsync());
        // The static peer carries UserId "bob", which is what makes bob reachable before anything
        // is sent.
        Assert.True(alice.IsUserReachable("bob"));

        var envelope = MessageEnvelope.Create("c1", new EndpointAddress("alice", EndpointKind.User),
            new MessageRecipient(RecipientKind.User, "bob"), "text/plain", Encoding.UTF8.GetBytes("hi over LAN"));
        await alice.SendAsync(envelope);
        // Fails after 10 seconds if the envelope never arrives.
        var args = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(envelope.MessageId, args.Envelope.MessageId);
        Assert.Equal("hi over LAN", Encoding.UTF8.GetString(args.Envelope.Payload));

        // Bob's peer is not a route to carol.
        var toCarol = envelope with { Recipient = new MessageRecipient(RecipientKind.User, "carol") };
        // Only bob is tied to the peer, so a recipient of carol has no route and the send throws.
        await Assert.ThrowsAsync<NoTransportAvailableException>(() => alice.SendAsync(toCarol).AsTask());
    }

    [Fact]
    public async Task BeaconsSignedByAnUnknownKeyOrOlderThanMaxAgeAreRefused()
    {
        using var aliceKey = LorrirexSigningKey.Create();
        using var bobKey = LorrirexSigningKey.Create();
        using var carolKey = LorrirexSigningKey.Create();
        using var unknownKey = LorrirexSigningKey.Create();
        // The resolver knows alice, bob and carol; the beacon claiming to be bob is signed with
        // unknownKey.
        var keys = new KeyResolver(new()
        {
            ["alice"] = aliceKey.ExportPublicKey(),
            ["bob"] = bobKey.ExportPublicKey(),
            ["carol"] = carolKey.ExportPublicKey(),
        });
        var discoveryPort = FreeUdpPort();
        var options = Options("listener", discoveryPort: discoveryPort, verifier: new PublicKeyLanBeaconVerifier(keys));
        await using var listener = new LanMessageTransport(options);
        Assert.True(await listener.ActivateAsync());

        var now = DateTimeOffset.UtcNow;
        using var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Three beacons: bob's has the wrong key, carol's is valid but one second older than
        // BeaconMaxAge, alice's passes both checks.
        foreach (var (user, key, time) in new[]
        {
            ("bob", unknownKey, now),
            ("carol", carolKey, now - options.BeaconMaxAge - TimeSpan.FromSeconds(1)),
            ("alice", aliceKey, now),
        })
        {
            var beacon = new LanBeacon(user + "-pc", user, 40000, time.ToUnixTimeMilliseconds());
            // The signature covers the signing bytes of the unsigned beacon and is then attached
            // to it.
            beacon = beacon with { Signature = new SigningKeyLanBeaconSigner(key).Sign(LanFraming.BeaconSigningBytes(beacon)) };
            await sender.SendAsync(LanFraming.EncodeBeacon(beacon), new IPEndPoint(IPAddress.Loopback, discoveryPort));
        }

        // Beacons are handled in arrival order, so once alice's is in, the two before it were judged.
        for (var i = 0; i < 100 && !listener.IsUserReachable("alice"); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(listener.IsUserReachable("alice"));
        Assert.False(listener.IsUserReachable("bob"));
        Assert.False(listener.IsUserReachable("carol"));
    }

    /// <summary>Loopback only; discovery is on only when a discovery port is given.</summary>
    private static LanTransportOptions Options(string user, int listenPort = 0, IReadOnlyList<LanStaticPeer>? peers = null,
        int? discoveryPort = null, ILanBeaconVerifier? verifier = null) => new()
    {
        AutoStart = false,
        UserId = user,
        DeviceId = user + "-pc",
        ListenAddress = "127.0.0.1",
        ListenPort = listenPort,
        StaticPeers = peers ?? [],
        EnableDiscovery = discoveryPort is not null,
        DiscoveryPort = discoveryPort ?? 0,
        BeaconVerifier = verifier,
    };

    /// <summary>
    /// The port is free once the probe stops, which lets the transport bind it.
    /// </summary>
    private static int FreeTcpPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static int FreeUdpPort()
    {
        // Disposing the probe at return frees the port for the transport.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Keys are looked up by user id only; the device id is ignored and an unknown user gets an
    /// empty list.
    /// </summary>
    private sealed class KeyResolver(Dictionary<string, string> keysByUser) : IPublicKeyResolver
    {
        public ValueTask<IReadOnlyList<string>> ResolvePublicKeysAsync(EndpointAddress sender, string deviceId, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult<IReadOnlyList<string>>(keysByUser.TryGetValue(sender.Id, out var key) ? [key] : []);
    }
}
