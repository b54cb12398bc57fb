namespace Lorrirex;

/// <summary>
/// A no-op message protector for development, testing and for federations that do not yet use signatures. Envelopes pass
/// through unchanged and every inbound message is accepted.
/// </summary>
public sealed class PassthroughMessageProtector : IMessageProtector
{
    /// <summary>
    /// The only instance is Instance, since the type holds no state and every method returns its
    /// input unchanged.
    /// </summary>
    private PassthroughMessageProtector()
    {
    }

    /// <summary>
    /// Gets the singleton instance.
    /// </summary>
    public static PassthroughMessageProtector Instance { get; } = new();

    /// <inheritdoc />
    public ValueTask<MessageEnvelope> ProtectAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        // The argument checks still run, so a null envelope or a cancelled token fails here just
        // as it would under a signing protector.
        ArgumentNullException.ThrowIfNull(envelope);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(envelope);
    }

    /// <inheritdoc />
    public ValueTask<MessageEnvelope> UnprotectAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(envelope);
    }

    /// <inheritdoc />
    public ValueTask<bool> VerifyAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        cancellationToken.ThrowIfCancellationRequested();
        // Every envelope verifies, whether it is signed or not; peer verification below gives the
        // same answer.
        return ValueTask.FromResult(true);
    }

    /// <inheritdoc />
    public ValueTask<bool> VerifyPeerAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default) => VerifyAsync(envelope, cancellationToken);
}
