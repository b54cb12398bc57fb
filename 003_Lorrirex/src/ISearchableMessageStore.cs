namespace Lorrirex;

/// <summary>
/// Message text search for stores that support it.
/// </summary>
public interface ISearchableMessageStore : IMessageStore
{
    /// <summary>
    /// Restrict the search to the conversation ids passed in; beforeSequence pages backward through
    /// the hits.
    /// </summary>
    ValueTask<IReadOnlyList<StoredMessage>> SearchAsync(IReadOnlyCollection<string> conversationIds, string query,
        int maxCount, long? beforeSequence = null, CancellationToken cancellationToken = default);
}
