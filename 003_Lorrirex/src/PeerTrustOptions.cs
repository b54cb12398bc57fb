using System.Text.Json;

namespace Lorrirex;

/// <summary>
/// Gives the messaging client the local user and the conversation store; LorrirexClient fills both from
/// its own user and store.
/// </summary>
public sealed class PeerTrustOptions
{
    public required EndpointAddress LocalUser { get; init; }

    public required IConversationStore ConversationStore { get; init; }
}
