namespace Lorrirex;

/// <summary>
/// Cheap "just the ids" projection of ListForParticipantAsync for callers that
/// only need the conversation ids.
/// </summary>
public interface IParticipantConversationIds
{
    /// <summary>
    /// Returns ids with no cap, unlike ListForParticipantAsync, which takes a maxCount.
    /// </summary>
    ValueTask<IReadOnlyList<string>> ListIdsForParticipantAsync(EndpointAddress endpoint,
        CancellationToken cancellationToken = default);
}
