/*
 * Connects one local endpoint to an InMemoryMessageHub. Starting registers the transport with the
 * hub, and stopping unregisters it. Sending requires the Started state and passes the envelope to
 * the hub, which calls ReceiveAsync on each matching peer; that call forwards into the base
 * class's received-message publication. Capabilities are fixed when the transport is constructed.
 */
namespace Lorrirex;

public sealed class InMemoryMessageTransport : MessageTransportBase
{
    private readonly InMemoryMessageHub _hub;

    public InMemoryMessageTransport(
        InMemoryMessageHub hub,
        EndpointAddress localEndpoint,
        string? name = null)
    {
        _hub = hub ?? throw new ArgumentNullException(nameof(hub));
        LocalEndpoint = localEndpoint ?? throw new ArgumentNullException(nameof(localEndpoint));
        // A null, empty or whitespace name becomes "in-memory:" followed by the endpoint key.
        Name = string.IsNullOrWhiteSpace(name) ? $"in-memory:{localEndpoint.Key}" : name;
        Capabilities = new TransportCapabilities
        {
            TransportName = Name,
            Mode = TransportMode.LocalNetwork,
            CanReachServer = true,
            CanRoutePeerToPeer = false,
            SupportsAcknowledgements = true,
            SupportsGuaranteedDelivery = true,
            SupportsBinaryPayloads = true,
            SupportsText = true,
            SupportsRealtimeDelivery = true,
            SupportsStoreAndForward = false,
            MaxPayloadBytes = 1024 * 1024,
            MaxRecommendedParticipants = 32,
            ExpectedLatency = TimeSpan.FromMilliseconds(1)
        };
    }

    public override string Name { get; }

    public EndpointAddress LocalEndpoint { get; }

    public override TransportCapabilities Capabilities { get; }

    public override ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The hub only delivers to transports whose state is Started, so nothing arrives until
        // after registration finishes.
        SetState(TransportState.Starting);
        _hub.Register(this);
        SetState(TransportState.Started);
        return ValueTask.CompletedTask;
    }

    public override ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Setting Stopping first makes the hub skip this transport even before it is removed from
        // the list.
        SetState(TransportState.Stopping);
        _hub.Unregister(this);
        SetState(TransportState.Stopped);
        return ValueTask.CompletedTask;
    }

    public override ValueTask SendAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // The hub does not check the sender's state, so the check happens here.
        if (State != TransportState.Started)
        {
            throw new InvalidOperationException($"Transport '{Name}' is not started.");
        }

        return _hub.PublishAsync(this, envelope, cancellationToken);
    }

    internal ValueTask ReceiveAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
        => PublishReceivedAsync(envelope, cancellationToken);
}
