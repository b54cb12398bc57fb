namespace Lorrirex;

/// <summary>Configures the byte-neutral BLE mesh transport. Immutable value object.</summary>
public sealed class BleMeshTransportOptions
{
    /// <summary>Transport identifier reported in capabilities and selection.</summary>
    public string Name { get; init; } = "ble-mesh";

    /// <summary>Start the radio as soon as the hosting lifecycle activates the transport.</summary>
    public bool AutoStart { get; init; } = true;

    /// <summary>Dispose the owned radio when the transport is disposed.</summary>
    public bool DisposeRadio { get; init; }

    /// <summary>Relay fragments received over the radio to the other connected peers.</summary>
    public bool EnableRelay { get; init; } = true;

    /// <summary>Relay hop budget for this transport. Additive guard: never relays past an envelope's own <see cref="MessageEnvelope.MaxHops"/>.</summary>
    public int MaxHops { get; init; } = 4;

    /// <summary>
    /// Largest CBOR-encoded envelope the transport will fragment or accept. Frames claiming
    /// more are rejected without buffering, bounding reassembly memory per peer.
    /// </summary>
    public int MaxEnvelopeBytes { get; init; } = 96 * 1024;

    /// <summary>
    /// Largest application payload accepted for sending, advertised as the transport's
    /// <see cref="TransportCapabilities.MaxPayloadBytes"/>.
    /// </summary>
    public int MaxPayloadBytes { get; init; } = 64 * 1024;

    /// <summary>How long an incomplete frame is buffered before its fragments are dropped.</summary>
    public TimeSpan ReassemblyTimeout { get; init; } = TimeSpan.FromSeconds(45);

    /// <summary>Recently seen fragments remembered for flood deduplication.</summary>
    public int SeenFragmentCapacity { get; init; } = 8192;

    /// <summary>Maximum incomplete frames buffered at once; the oldest is dropped first.</summary>
    public int MaxConcurrentReassemblies { get; init; } = 64;

    /// <summary>How long an activation waits to acquire the lifecycle gate before giving up.</summary>
    public TimeSpan ActivateGateTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How long a deactivation waits to acquire the lifecycle gate; past this the radio is told to stop regardless.</summary>
    public TimeSpan DeactivateGateTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Source of the wall-clock time used for reassembly timeouts and packet-expiry checks.</summary>
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;
}

/// <summary>Announces a mesh peer joining or leaving the radio.</summary>
public sealed class BleMeshPeerEventArgs : EventArgs
{
    /// <summary>
    /// A blank peer id is rejected when the event is created.
    /// </summary>
    public BleMeshPeerEventArgs(string peerId)
    {
        if (string.IsNullOrWhiteSpace(peerId))
        {
            throw new ArgumentException("Peer id is required.", nameof(peerId));
        }

        PeerId = peerId;
    }

    /// <summary>Platform peer identifier (device, endpoint, or advertisement address).</summary>
    public string PeerId { get; }
}

/// <summary>One raw packet received from a mesh peer.</summary>
public sealed class BleMeshPacketReceivedEventArgs : EventArgs
{
    /// <summary>
    /// Blank peer ids and null packets are rejected here, so handlers can rely on both being
    /// present.
    /// </summary>
    public BleMeshPacketReceivedEventArgs(string peerId, byte[] packet)
    {
        if (string.IsNullOrWhiteSpace(peerId))
        {
            throw new ArgumentException("Peer id is required.", nameof(peerId));
        }

        PeerId = peerId;
        Packet = packet ?? throw new ArgumentNullException(nameof(packet));
    }

    /// <summary>Platform peer identifier the packet arrived from.</summary>
    public string PeerId { get; }

    /// <summary>Raw packet bytes exactly as sent (one fragment packet).</summary>
    public byte[] Packet { get; }
}
