using System.Linq;

namespace Lorrirex;

/// <summary>
/// Encoded as its int value in endpoint key 1, and the decoder accepts undefined values, so member
/// order is part of the wire format.
/// </summary>
public enum EndpointKind
{
    User,
    Device,
    Service,
    Relay
}

/// <summary>
/// Delivery lifecycle of an outbox entry.
/// </summary>
public enum DeliveryStatus
{
    Pending,

    /// <summary>
    /// The entry needs a <c>phys://</c> route and none can be resolved yet. The
    /// retry sweep leaves it pending rather than counting a failure against the
    /// transport, so delivery completes once a routing table appears.
    /// </summary>
    WaitingForTransport,
    Submitted,

    /// <summary>
    /// The relay accepted the envelope into its queue.
    /// This says nothing about the recipient: a queue accepts envelopes
    /// its recipient may never fetch before they expire.
    /// </summary>
    Received,

    /// <summary>The relay reports that the recipient fetched the envelope.</summary>
    Delivered,
    Rejected,
    Expired,
    Failed,

    /// <summary>The recipient read the message. Advanced from <see cref="Delivered"/>.</summary>
    Read,

    /// <summary>Stored locally and waiting for a transport; the retry service resends it.</summary>
    Queued,

    /// <summary>Handed to a transport that has not confirmed it yet.</summary>
    Sending,

    /// <summary>The client app's "acknowledged" state, ranked above <see cref="Read"/>.</summary>
    Acknowledged,

    /// <summary>The message was deleted before it was delivered.</summary>
    Deleted,

    /// <summary>Carried on by a Bluetooth mesh relay.</summary>
    RelayedByBlueToothMesh,

    /// <summary>Carried on by a peer over the local network.</summary>
    RelayedByIpMesh,

    /// <summary>Held by a store-and-forward server for the recipient.</summary>
    RelayedByStoreAndForwardServer
}
