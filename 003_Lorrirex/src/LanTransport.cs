/*
 * Holds init-only settings for a peer-to-peer transport on a local network, each with a default
 * where one is set here. The settings cover identity, the discovery and listen endpoints, fixed
 * peers, beacon signing and verification hooks, limits on size, peers and connections, and
 * timeouts.
 */
namespace Lorrirex;

/// <summary>
/// A fixed peer address; the user and device ids are optional and default to null.
/// </summary>
public sealed record LanStaticPeer(string Host, int Port, string? UserId = null, string? DeviceId = null);

public sealed class LanTransportOptions
{
    public string Name { get; init; } = "lan-p2p";
    public bool AutoStart { get; init; } = true;
    public string UserId { get; init; }
    public string DeviceId { get; init; } = string.Empty;
    public int DiscoveryPort { get; init; } = 52077;
    public string ListenAddress { get; init; } = "0.0.0.0";
    public int ListenPort { get; init; }
    public bool EnableDiscovery { get; init; } = true;
    public TimeSpan BeaconInterval { get; init; } = TimeSpan.FromSeconds(4);
    public TimeSpan PeerTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan SendTimeout { get; init; } = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The default envelope limit is 262144 bytes, twice the default payload limit of 131072 bytes.
    /// </summary>
    public int MaxEnvelopeBytes { get; init; } = 256 * 1024;
    public int MaxPayloadBytes { get; init; } = 128 * 1024;
    public IReadOnlyList<LanStaticPeer> StaticPeers { get; init; } = [];
    /// <summary>Optional hook that supplies recipient participant ids for an envelope.</summary>
    public Func<MessageEnvelope, CancellationToken, ValueTask<IReadOnlyCollection<string>>>? ParticipantResolver { get; init; }
    public ILanBeaconSigner? BeaconSigner { get; init; }
    public ILanBeaconVerifier? BeaconVerifier { get; init; }
    public TimeSpan BeaconMaxAge { get; init; } = TimeSpan.FromSeconds(60);
    public int MaxPeers { get; init; } = 256;
    public int MaxConcurrentConnections { get; init; } = 32;
    public TimeSpan ReceiveTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan ActivateGateTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan DeactivateGateTimeout { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Defaults to the system clock; any other TimeProvider can be supplied at initialization.
    /// </summary>
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;
}
