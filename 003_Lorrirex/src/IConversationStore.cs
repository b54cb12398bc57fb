/*
 * Declares persistence for conversations: save, load and delete by id, list by participant, and
 * find the direct conversation between two endpoints. It can also advance a participant's read
 * watermark.
 */
namespace Lorrirex;

public interface IConversationStore
{
    ValueTask SaveAsync(Conversation conversation, CancellationToken cancellationToken = default);
    ValueTask<Conversation?> GetAsync(string conversationId, CancellationToken cancellationToken = default);
    ValueTask DeleteAsync(string conversationId, CancellationToken cancellationToken = default);
    ValueTask<IReadOnlyList<Conversation>> ListForParticipantAsync(EndpointAddress endpoint, int maxCount,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, so callers must handle the case where no direct conversation exists
    /// between the two endpoints.
    /// </summary>
    ValueTask<Conversation?> FindDirectAsync(EndpointAddress first, EndpointAddress second,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Advances a participant's stored read watermark. Returns whether
    /// anything changed.
    /// </summary>
    ValueTask<bool> UpdateReadWatermarkAsync(string conversationId, EndpointAddress endpoint,
        string lastReadMessageId, long lastReadSequence,
        CancellationToken cancellationToken = default);
}
