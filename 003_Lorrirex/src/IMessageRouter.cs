/*
 * Picks which of the given transports should carry an envelope; the result may be null.
 */
namespace Lorrirex;

public interface IMessageRouter
{
    ValueTask<IMessageTransport?> SelectTransportAsync(MessageEnvelope envelope,
        IReadOnlyCollection<IMessageTransport> transports,
        CancellationToken cancellationToken = default);
}
