/*
 * Declares a startable, stoppable, async-disposable message transport. It reports its name,
 * capabilities and state, sends envelopes, and raises an async event for received messages and a
 * plain event for state changes.
 */
namespace Lorrirex;

public interface IMessageTransport : IAsyncDisposable
{
    string Name { get; }
    TransportCapabilities Capabilities { get; }
    TransportState State { get; }
    event AsyncEventHandler<IMessageTransport, MessageReceivedEventArgs>? MessageReceived;
    event EventHandler<TransportStateChangedEventArgs>? StateChanged;

    ValueTask StartAsync(CancellationToken cancellationToken = default);
    ValueTask StopAsync(CancellationToken cancellationToken = default);
    ValueTask SendAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default);
}
