/*
 * Returns message batches for each conversation, each with a HasMore flag, plus separate Gone and
 * Unlisted identifier lists.
 */
namespace Lorrirex;

public sealed record LorrirexSyncResponse(
    IReadOnlyList<LorrirexConversationSync> Conversations,
    IReadOnlyList<string> Gone,
    IReadOnlyList<string> Unlisted);

public sealed record LorrirexConversationSync(
    string ConversationId,
    IReadOnlyList<LorrirexMessageRecord> Messages,
    bool HasMore);

/// <summary>
/// Revision defaults to zero and PreviousRevision to null when a caller omits them.
/// </summary>
public sealed record LorrirexMessageRecord(
    long Sequence,
    MessageEnvelope Envelope,
    DeliveryStatus Status,
    string SourceTransport,
    DateTimeOffset StoredAt,
    long Revision = 0,
    long? PreviousRevision = null);
