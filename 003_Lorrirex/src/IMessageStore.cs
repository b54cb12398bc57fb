namespace Lorrirex;

public interface IMessageStore
{
    /// <summary>
    /// Stores a message and returns the stored row.
    /// </summary>
    ValueTask<StoredMessage> SaveAsync(StoredMessage message, CancellationToken cancellationToken = default);
    ValueTask<StoredMessage?> GetAsync(string messageId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Checks by message id, so callers can detect a message id that is already stored.
    /// </summary>
    ValueTask<bool> ContainsAsync(string messageId, CancellationToken cancellationToken = default);
    ValueTask UpdateStatusAsync(string messageId, DeliveryStatus status, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns at most maxCount messages that are still awaiting delivery.
    /// </summary>
    ValueTask<IReadOnlyList<StoredMessage>> GetPendingAsync(int maxCount, CancellationToken cancellationToken = default);
    /// <summary>
    /// The sequence bounds are exclusive cursors: afterSequence 0 starts at the beginning, and a
    /// null beforeSequence means no upper bound.
    /// </summary>
    ValueTask<IReadOnlyList<StoredMessage>> ListForConversationAsync(string conversationId, long afterSequence = 0,
        long? beforeSequence = null, int maxCount = 100, CancellationToken cancellationToken = default);
    ValueTask<long> GetLatestSequenceAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Revisions are separate from sequences; an edit changes a revision while the sequence stays
    /// put, which lets sync pick up edits.
    /// </summary>
    ValueTask<long> GetLatestRevisionAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns changes in the given conversations with a revision above afterRevision; callers pass
    /// the highest revision they have seen.
    /// </summary>
    ValueTask<IReadOnlyList<StoredMessage>> ListChangedAfterAsync(IReadOnlyCollection<string> conversationIds,
        long afterRevision, int maxCount, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns how many messages were removed; file bindings are a separate cleanup step.
    /// </summary>
    ValueTask<int> DeleteForConversationAsync(string conversationId, CancellationToken cancellationToken = default);

    /// <summary>True when any message in the conversation references the file.</summary>
    ValueTask<bool> ReferencesFileAsync(string conversationId, string fileId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Number of a conversation's messages past the sequence, excluding those
    /// sent by <paramref name="excludeSenderId"/>.
    /// </summary>
    ValueTask<int> CountForConversationAsync(string conversationId, long afterSequence,
        string? excludeSenderId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retention purge: removes messages sent before the cutoff. With
    /// tombstonesOnly only tombstones qualify.
    /// </summary>
    ValueTask<int> PruneAsync(DateTimeOffset olderThan, bool tombstonesOnly = false,
        CancellationToken cancellationToken = default);
}
