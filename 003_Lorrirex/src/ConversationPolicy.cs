/*
 * Default permission checks for sending, managing participants and leaving, each answered from the
 * conversation's participant list and returned as an already completed ValueTask. The class holds
 * no state and exposes one shared instance through Instance. Every check first rejects null
 * arguments and a cancelled token, then looks the endpoint up through FindParticipant, so only the
 * first matching entry counts.
 */
namespace Lorrirex;

public sealed class DefaultConversationPolicy : IConversationPolicy
{
    public static DefaultConversationPolicy Instance { get; } = new();

    private DefaultConversationPolicy()
    {
    }

    public ValueTask<bool> CanSendAsync(Conversation conversation, EndpointAddress sender, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        ArgumentNullException.ThrowIfNull(sender);
        cancellationToken.ThrowIfCancellationRequested();
        // An unknown sender yields a null status, which compares unequal to Active and so gives
        // false.
        return ValueTask.FromResult(conversation.FindParticipant(sender)?.Status == ConversationParticipantStatus.Active);
    }

    public ValueTask<bool> CanManageParticipantsAsync(Conversation conversation, EndpointAddress actor, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        ArgumentNullException.ThrowIfNull(actor);
        cancellationToken.ThrowIfCancellationRequested();
        var participant = conversation.FindParticipant(actor);
        // Both conditions must hold, so an inactive Admin or Owner gets false.
        return ValueTask.FromResult(participant is { Status: ConversationParticipantStatus.Active } &&
                                     participant.Role is ConversationRole.Owner or ConversationRole.Admin);
    }

    public ValueTask<bool> CanLeaveAsync(Conversation conversation, EndpointAddress endpoint, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        ArgumentNullException.ThrowIfNull(endpoint);
        cancellationToken.ThrowIfCancellationRequested();
        var participant = conversation.FindParticipant(endpoint);
        // Unknown or non-active endpoints cannot leave.
        if (participant is null || participant.Status != ConversationParticipantStatus.Active)
        {
            return ValueTask.FromResult(false);
        }

        if (participant.Role == ConversationRole.Owner)
        {
            // For example, a sole active owner with two other active members cannot leave. With a
            // second active owner, or with no other active participant, leaving is allowed.
            // Non-owners skip this check entirely.
            var hasOtherOwner = conversation.Participants.Any(other => other.Status == ConversationParticipantStatus.Active &&
                                                                      other.Role == ConversationRole.Owner &&
                                                                      !other.Endpoint.IsSameEndpoint(endpoint));
            var hasOtherActiveParticipant = conversation.Participants.Any(other => other.Status == ConversationParticipantStatus.Active &&
                                                                                  !other.Endpoint.IsSameEndpoint(endpoint));
            // An owner may leave only when another owner remains or the room is empty.
            if (!hasOtherOwner && hasOtherActiveParticipant)
            {
                return ValueTask.FromResult(false);
            }
        }

        return ValueTask.FromResult(true);
    }
}
