// Active user peers that currently share a conversation with a local user. The local user's own
// participant row is active here but excluded by id below, and conversations above the member
// cap are skipped wholesale.
using System.Linq;

namespace Lorrirex;

public static class LorrirexPresencePeers
{
    public static IEnumerable<string> FromConversations(
        IEnumerable<Conversation> conversations,
        EndpointAddress user,
        int maxMembers)
        => conversations
            .Where(conversation => conversation.HasActiveParticipant(user))
            .Select(conversation => conversation.Participants
                .Where(participant => participant.Status == ConversationParticipantStatus.Active
                    && participant.Endpoint.Kind == EndpointKind.User)
                .ToArray())
            .Where(members => members.Length <= maxMembers)
            .SelectMany(members => members)
            .Select(participant => participant.Endpoint.Id)
            .Where(id => !string.Equals(id, user.Id, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal);
}
