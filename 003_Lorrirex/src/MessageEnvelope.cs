/*
 * An immutable record describing one routed message, from sender and recipient to payload, TTL and
 * hop limits. Create validates its inputs and stamps a fresh id and creation time. IsExpired and
 * CanRelay decide whether the envelope may still be forwarded. IncrementHop returns the copy that
 * a relay passes on.
 */
namespace Lorrirex;

public sealed record MessageEnvelope
{
    public required string MessageId { get; init; }

    public required string ConversationId { get; init; }

    public required EndpointAddress Sender { get; init; }

    public required MessageRecipient Recipient { get; init; }

    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    public TimeSpan? TimeToLive { get; init; }

    public int HopCount { get; init; }

    public int MaxHops { get; init; } = 8;

    public MessagePriority Priority { get; init; } = MessagePriority.Normal;

    public required string PayloadType { get; init; }

    public byte[] Payload { get; init; } = [];

    public PayloadEncoding PayloadEncoding { get; init; } = PayloadEncoding.Binary;

    public string? Signature { get; init; }

    public string? PreviousMessageId { get; init; }

    public IReadOnlyDictionary<string, string> Headers { get; init; }
        = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// MessageId is a new GUID in "N" form (32 hex digits, no hyphens), HopCount starts at zero and
    /// Signature is left unset. A blank conversation id or payload type throws ArgumentException,
    /// and a null sender, recipient or payload throws ArgumentNullException.
    /// </summary>
    public static MessageEnvelope Create(
        string conversationId,
        EndpointAddress sender,
        MessageRecipient recipient,
        string payloadType,
        byte[] payload,
        MessagePriority priority = MessagePriority.Normal,
        TimeSpan? timeToLive = null,
        PayloadEncoding payloadEncoding = PayloadEncoding.Binary,
        IReadOnlyDictionary<string, string>? headers = null,
        string? previousMessageId = null,
        int maxHops = 8)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            throw new ArgumentException("Conversation id is required.", nameof(conversationId));
        }

        if (string.IsNullOrWhiteSpace(payloadType))
        {
            throw new ArgumentException("Payload type is required.", nameof(payloadType));
        }

        return new MessageEnvelope
        {
            MessageId = Guid.NewGuid().ToString("N"),
            ConversationId = conversationId,
            Sender = sender ?? throw new ArgumentNullException(nameof(sender)),
            Recipient = recipient ?? throw new ArgumentNullException(nameof(recipient)),
            CreatedAt = DateTimeOffset.UtcNow,
            TimeToLive = timeToLive,
            MaxHops = maxHops,
            Priority = priority,
            PayloadType = payloadType,
            Payload = payload ?? throw new ArgumentNullException(nameof(payload)),
            PayloadEncoding = payloadEncoding,
            Headers = headers ?? new Dictionary<string, string>(StringComparer.Ordinal),
            PreviousMessageId = previousMessageId
        };
    }

    public bool IsExpired(DateTimeOffset? now = null)
    {
        if (TimeToLive is not { } ttl)
        {
            return false;
        }

        // CreatedAt.Add(ttl) would throw if the sum passed DateTimeOffset.MaxValue, so a TTL that
        // large, such as TimeSpan.MaxValue, counts as never expiring.
        if (ttl >= DateTimeOffset.MaxValue - CreatedAt)
        {
            return false;
        }

        // A negative TTL whose sum would fall below MinValue counts as already expired, again
        // without calling Add.
        if (ttl <= DateTimeOffset.MinValue - CreatedAt)
        {
            return true;
        }

        // The bound is inclusive: with CreatedAt at 12:00 and a five-minute TTL, the envelope is
        // expired at 12:05 exactly.
        return (now ?? DateTimeOffset.UtcNow) >= CreatedAt.Add(ttl);
    }

    /// <summary>
    /// With the default MaxHops of 8, an envelope at HopCount 7 may still be relayed and one at 8
    /// may not.
    /// </summary>
    public bool CanRelay(DateTimeOffset? now = null)
    {
        return !IsExpired(now) && HopCount < MaxHops;
    }

    /// <summary>
    /// The with-expression makes a shallow copy, so Payload and Headers stay shared with the
    /// original; MaxHops is not checked here.
    /// </summary>
    public MessageEnvelope IncrementHop()
    {
        return this with { HopCount = HopCount + 1 };
    }
}
