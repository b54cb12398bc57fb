namespace Lorrirex;

/// <summary>
/// Conversation lookups for the client facade, over the same store and policy it sends with.
/// </summary>
public sealed class ConversationManager
{
    private readonly IConversationStore _store;

    public ConversationManager(IConversationStore store, IConversationPolicy policy)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Lookups need no policy; it is taken for the participant operations the manager governs.
        ArgumentNullException.ThrowIfNull(policy);
    }

    /// <summary>
    /// Throws <see cref="LorrirexConversationException"/> with <see cref="ConversationErrorKind.NotFound"/>
    /// when the store has no such conversation.
    /// </summary>
    public async ValueTask<Conversation> GetRequiredAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        return await _store.GetAsync(conversationId, cancellationToken).ConfigureAwait(false)
            ?? throw LorrirexConversationException.NotFound($"Conversation '{conversationId}' was not found.");
    }
}
