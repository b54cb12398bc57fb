/*
 * Declares permission checks on a conversation, each taking the conversation and the acting or
 * affected endpoint.
 */
namespace Lorrirex;

// Defines whether a send, participant administration action, leave, or read is permitted in a
// specific conversation.
public interface IConversationPolicy
{
    ValueTask<bool> CanSendAsync(Conversation conversation, EndpointAddress sender, CancellationToken cancellationToken = default);

    ValueTask<bool> CanManageParticipantsAsync(Conversation conversation, EndpointAddress actor, CancellationToken cancellationToken = default);

    ValueTask<bool> CanLeaveAsync(Conversation conversation, EndpointAddress endpoint, CancellationToken cancellationToken = default);

    /// <summary>
    /// Default read rule for implementations that do not override it. Null arguments throw and
    /// cancellation is checked first. After that, only an endpoint that HasActiveParticipant
    /// reports as active may read.
    /// </summary>
    ValueTask<bool> CanReadAsync(Conversation conversation, EndpointAddress endpoint, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        ArgumentNullException.ThrowIfNull(endpoint);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(conversation.HasActiveParticipant(endpoint));
    }
}
