namespace Lorrirex;

/// <summary>
/// Durable storage for uploaded-file bookkeeping: owner, size, content type,
/// and the set of conversations the file has been bound to.
/// </summary>
public interface IFileReferenceStore
{
    /// <summary>
    /// Adds the upload bookkeeping only; the blob itself lives in the file store under the same
    /// file id.
    /// </summary>
    ValueTask AddAsync(FileReference reference, CancellationToken cancellationToken = default);
    ValueTask<FileReference?> GetAsync(string fileId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Binding a file to a conversation keeps it out of the unbound sweep.
    /// </summary>
    ValueTask BindConversationAsync(string fileId, string conversationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removing the last binding makes the file a candidate for the unbound sweep once it is older
    /// than the cutoff.
    /// </summary>
    ValueTask UnbindConversationAsync(string fileId, string conversationId, CancellationToken cancellationToken = default);

    /// <summary>Removes every binding for a conversation; returns the count removed.</summary>
    ValueTask<int> DeleteBindingsForConversationAsync(string conversationId, CancellationToken cancellationToken = default);

    /// <summary>Walker path: given a known fileId, find every conversation that has bound it.</summary>
    ValueTask<IReadOnlyList<string>> GetBoundConversationsAsync(string fileId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Conversation-scoped listing for the history endpoints: files bound to
    /// the conversation, newest first, with <paramref name="before"/> as a
    /// UploadedAt cursor.
    /// </summary>
    ValueTask<IReadOnlyList<FileReference>> ListForConversationAsync(string conversationId, int limit,
        DateTimeOffset? before = null, CancellationToken cancellationToken = default);

    /// <summary>Sum of bytes uploaded by a user since the given instant. Drives quotas.</summary>
    ValueTask<long> GetBytesUploadedSinceAsync(string userId, DateTimeOffset since, CancellationToken cancellationToken = default);

    /// <summary>
    /// Walker path: find files that have no bindings and were uploaded before
    /// the cutoff. These are typically rows left behind by clients that
    /// uploaded but lost the bind step. The caller deletes the blob and the
    /// metadata.
    /// </summary>
    ValueTask<IReadOnlyList<FileReference>> ListUnboundOlderThanAsync(DateTimeOffset olderThan, int limit, CancellationToken cancellationToken = default);

    /// <summary>Removes the file row plus any bindings keyed on it.</summary>
    ValueTask DeleteAsync(string fileId, CancellationToken cancellationToken = default);
}
