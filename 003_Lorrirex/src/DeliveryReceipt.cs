namespace Lorrirex;

/// <summary>
/// A delivery or read acknowledgement for one message. A relay's receipt carries the
/// server-assigned <see cref="Sequence"/> and the revision pair of the stored record.
/// </summary>
public sealed record DeliveryReceipt(
    string MessageId,
    DeliveryStatus Status,
    EndpointAddress ReportedBy,
    DateTimeOffset ReportedAt,
    string? TransportName = null,
    string? Reason = null,
    long? Sequence = null,
    long? Revision = null,
    long? PreviousRevision = null);

public sealed class DeliveryReceiptEventArgs(DeliveryReceipt receipt) : EventArgs
{
    public DeliveryReceipt Receipt { get; } = receipt ?? throw new ArgumentNullException(nameof(receipt));
}

/// <summary>Raised when a stored outgoing message was sent again.</summary>
public sealed class MessageResentEventArgs(string messageId, string transportName) : EventArgs
{
    public string MessageId { get; } = messageId;

    public string TransportName { get; } = transportName;
}

/// <summary>No started transport can carry the envelope; it stays queued for a retry.</summary>
public sealed class NoTransportAvailableException(string messageId)
    : InvalidOperationException($"No transport is available for message {messageId}.")
{
    public string MessageId { get; } = messageId;
}

/// <summary>The server refused for now and asked to be tried again after <see cref="RetryAfter"/>.</summary>
public sealed class RateLimitedException(TimeSpan retryAfter)
    : Exception($"The server is rate-limiting; retry after {retryAfter.TotalSeconds:0} s.")
{
    public TimeSpan RetryAfter { get; } = retryAfter;
}
