/*
 * Defines the capabilities a transport reports, the arguments for a state change, and an abstract
 * base for transport implementations. The base keeps the current state in one field. StartAsync
 * and StopAsync move that state through SetState, which raises StateChanged only when the value
 * actually changes. Subclasses deliver incoming messages through the PublishReceivedAsync
 * overloads. These wrap an envelope with the transport's name and optional sequence and revision
 * numbers, then await each MessageReceived handler in turn. DisposeAsync just runs StopAsync.
 */
namespace Lorrirex;

public sealed record TransportCapabilities
{
    public required string TransportName { get; init; }
    public TransportMode Mode { get; init; }
    public bool CanReachServer { get; init; }
    public bool CanRoutePeerToPeer { get; init; }
    public bool SupportsAcknowledgements { get; init; } = true;
    public bool SupportsGuaranteedDelivery { get; init; }
    public bool SupportsBinaryPayloads { get; init; } = true;
    public bool SupportsText { get; init; } = true;
    public bool SupportsFiles { get; init; }
    public bool SupportsAudio { get; init; }
    public bool SupportsVideo { get; init; }
    public bool SupportsDataChannels { get; init; }
    public bool SupportsRealtimeDelivery { get; init; } = true;
    public bool SupportsStoreAndForward { get; init; }
    public bool SupportsGroupCalling { get; init; }
    /// <summary>
    /// The default payload limit is 65536 bytes, and the default recommended participant count is
    /// two.
    /// </summary>
    public int MaxPayloadBytes { get; init; } = 64 * 1024;
    public int MaxRecommendedParticipants { get; init; } = 2;
    public TimeSpan ExpectedLatency { get; init; } = TimeSpan.FromSeconds(1);
}

public sealed class TransportStateChangedEventArgs(string transportName, TransportState previousState, TransportState currentState) : EventArgs
{
    /// <summary>
    /// Throws during construction if the name is null, empty or whitespace, so SetState fails this
    /// way when Name is blank and a StateChanged handler is attached.
    /// </summary>
    public string TransportName { get; } = string.IsNullOrWhiteSpace(transportName) ? throw new ArgumentException("Transport name is required.", nameof(transportName)) : transportName;
    public TransportState PreviousState { get; } = previousState;
    public TransportState CurrentState { get; } = currentState;
}

/// <summary>Provides lifecycle, event dispatch and disposal for a transport implementation.</summary>
public abstract class MessageTransportBase : IMessageTransport
{
    private TransportState _state;

    public abstract string Name { get; }
    public abstract TransportCapabilities Capabilities { get; }
    public TransportState State => _state;
    public event AsyncEventHandler<IMessageTransport, MessageReceivedEventArgs>? MessageReceived;
    public event EventHandler<TransportStateChangedEventArgs>? StateChanged;

    public virtual ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        // The cancellation check comes before SetState, so a cancelled token leaves the state
        // unchanged and raises no event.
        cancellationToken.ThrowIfCancellationRequested();
        SetState(TransportState.Started);
        return ValueTask.CompletedTask;
    }

    public virtual ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        SetState(TransportState.Stopped);
        return ValueTask.CompletedTask;
    }

    public abstract ValueTask SendAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uses CancellationToken.None so disposal cannot be cancelled; overridden StopAsync logic
    /// still runs.
    /// </summary>
    public virtual ValueTask DisposeAsync() => StopAsync(CancellationToken.None);

    protected ValueTask PublishReceivedAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
        => PublishReceivedAsync(envelope, 0, 0, cancellationToken);

    protected ValueTask PublishReceivedAsync(MessageEnvelope envelope, long sequence, long revision, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return PublishReceivedAsync(new MessageReceivedEventArgs(envelope, Name) { Sequence = sequence, Revision = revision }, cancellationToken);
    }

    /// <summary>Publishes delivery arguments the transport filled itself, such as <see cref="MessageReceivedEventArgs.IsUpdate"/>.</summary>
    protected async ValueTask PublishReceivedAsync(MessageReceivedEventArgs args, CancellationToken cancellationToken = default)
    {
        // Copying the delegate first means that handlers added or removed during dispatch do not
        // affect the current pass.
        var handlers = MessageReceived;
        if (handlers is null) return;
        // Handlers are awaited one after another. An exception from one handler skips the rest and
        // reaches the caller, unlike StateChanged handlers.
        foreach (AsyncEventHandler<IMessageTransport, MessageReceivedEventArgs> handler in handlers.GetInvocationList())
            await handler(this, args, cancellationToken).ConfigureAwait(false);
    }

    protected void SetState(TransportState state)
    {
        // A repeated state raises nothing; for example, calling StopAsync twice raises
        // StateChanged only once.
        if (_state == state) return;
        var previous = _state;
        _state = state;
        var handlers = StateChanged;
        if (handlers is null) return;
        var args = new TransportStateChangedEventArgs(Name, previous, state);
        foreach (EventHandler<TransportStateChangedEventArgs> handler in handlers.GetInvocationList())
        {
            // Each handler is called separately, so a failing handler does not stop the later ones
            // from running.
            try { handler(this, args); }
            catch (Exception exception) { OnStateChangedHandlerFailed(exception); }
        }
    }

    /// <summary>
    /// By default a handler's exception is silently discarded.
    /// </summary>
    protected virtual void OnStateChangedHandlerFailed(Exception exception) { }
}
