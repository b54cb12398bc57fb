namespace Lorrirex;

/// <summary>
/// Newest-first tail read used by list surfaces that need a message preview
/// (conversation list items).
/// </summary>
public interface IRecentMessagesQuery
{
    /// <summary>
    /// Maps each conversation id to at most perConversation messages, newest first.
    /// </summary>
    ValueTask<IReadOnlyDictionary<string, IReadOnlyList<StoredMessage>>> ListRecentForConversationsAsync(
        IReadOnlyCollection<string> conversationIds, int perConversation,
        CancellationToken cancellationToken = default);
}
