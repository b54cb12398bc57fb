namespace Lorrirex;

/// <summary>
/// Per-conversation sync reads: one latest-revision map for the whole set and
/// one change list per (conversation, cursor).
/// </summary>
public interface ISyncMessageQuery
{
    /// <summary>
    /// One round trip returns the latest revision for each conversation in the set.
    /// </summary>
    ValueTask<IReadOnlyDictionary<string, long>> GetLatestRevisionsAsync(IReadOnlyCollection<string> conversationIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Each cursor gives its own starting point, and perConversation caps each list, so one busy
    /// conversation can't crowd out the rest.
    /// </summary>
    ValueTask<IReadOnlyDictionary<string, IReadOnlyList<StoredMessage>>> ListChangesPerConversationAsync(
        IReadOnlyCollection<SyncCursor> cursors, int perConversation,
        CancellationToken cancellationToken = default);
}
