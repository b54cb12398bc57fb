/*
 * Wraps a message envelope with its direction, delivery status, storage sequence, revision and
 * timestamps; the Incoming and Outgoing factories fix the direction, throw on a null envelope and
 * leave Sequence and Revision at zero unless set through init.
 */
namespace Lorrirex;

public sealed record StoredMessage
{
    public required MessageEnvelope Envelope { get; init; }
    public required MessageDirection Direction { get; init; }
    public required DeliveryStatus Status { get; init; }
    public long Sequence { get; init; }
    public long Revision { get; init; }
    public long? PreviousRevision { get; init; }
    /// <summary>
    /// Each timestamp defaults to its own UtcNow read at construction, so the two can differ by a
    /// few ticks unless set explicitly.
    /// </summary>
    public DateTimeOffset StoredAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastUpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    public static StoredMessage Incoming(MessageEnvelope envelope, DeliveryStatus status) => new()
    {
        Envelope = envelope ?? throw new ArgumentNullException(nameof(envelope)),
        Direction = MessageDirection.Incoming,
        Status = status
    };

    public static StoredMessage Outgoing(MessageEnvelope envelope, DeliveryStatus status) => new()
    {
        Envelope = envelope ?? throw new ArgumentNullException(nameof(envelope)),
        Direction = MessageDirection.Outgoing,
        Status = status
    };
}
