/*
 * Routes envelopes between transports in the same process. Each transport registers itself when
 * started and unregisters when stopped; a shared lock guards that list. To publish, the hub first
 * turns the recipient into a set of endpoint keys. It then takes a snapshot of the started
 * transports, other than the sender, whose local endpoint key is in that set. Delivery to each of
 * them happens outside the lock. Routing to a conversation, group or channel needs a conversation
 * store, which supplies the active participants.
 */
namespace Lorrirex;

public sealed class InMemoryMessageHub
{
    private readonly IConversationStore? _conversationStore;
    /// <summary>
    /// Guards _transports; every read or write of the list takes this lock, and each query copies
    /// its results before the lock is released.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<InMemoryMessageTransport> _transports = [];

    public InMemoryMessageHub(IConversationStore? conversationStore = null)
    {
        _conversationStore = conversationStore;
    }

    public IReadOnlyList<EndpointAddress> ConnectedEndpoints
    {
        get
        {
            lock (_sync)
            {
                // Several transports can share one endpoint, and DistinctBy keeps the first for
                // each key, so this list can be shorter than the registered set.
                return _transports
                    .Select(transport => transport.LocalEndpoint)
                    .DistinctBy(endpoint => endpoint.Key)
                    .ToArray();
            }
        }
    }

    internal void Register(InMemoryMessageTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        lock (_sync)
        {
            // Registering the same transport twice keeps a single entry, so a repeated start does
            // not deliver each message to it twice.
            if (!_transports.Contains(transport))
            {
                _transports.Add(transport);
            }
        }
    }

    internal void Unregister(InMemoryMessageTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        lock (_sync)
        {
            _transports.Remove(transport);
        }
    }

    internal async ValueTask PublishAsync(
        InMemoryMessageTransport source,
        MessageEnvelope envelope,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(envelope);
        cancellationToken.ThrowIfCancellationRequested();

        // Keys are resolved before the lock is taken, because resolution may await the store and
        // C# does not allow an await inside a lock body.
        HashSet<string> targetKeys = await ResolveTargetKeysAsync(envelope, cancellationToken).ConfigureAwait(false);
        InMemoryMessageTransport[] destinations;
        lock (_sync)
        {
            // The array is a snapshot, so transports that register or unregister during delivery
            // do not change who receives this envelope.
            destinations = _transports
                .Where(transport => transport != source)
                .Where(transport => transport.State == TransportState.Started)
                .Where(transport => targetKeys.Contains(transport.LocalEndpoint.Key))
                .ToArray();
        }

        foreach (InMemoryMessageTransport destination in destinations)
        {
            // Destinations are awaited one at a time; an exception from one stops delivery to the
            // rest.
            await destination.ReceiveAsync(envelope, cancellationToken).ConfigureAwait(false);
        }
    }

    private async ValueTask<HashSet<string>> ResolveTargetKeysAsync(
        MessageEnvelope envelope,
        CancellationToken cancellationToken)
    {
        if (envelope.Recipient.Kind == RecipientKind.Broadcast)
        {
            // The key set includes the sender's own key; PublishAsync drops the sender itself, but
            // another transport on the same endpoint still receives.
            lock (_sync)
            {
                return _transports
                    .Select(transport => transport.LocalEndpoint.Key)
                    .ToHashSet(StringComparer.Ordinal);
            }
        }

        if (envelope.Recipient.Kind == RecipientKind.User)
        {
            return new(StringComparer.Ordinal)
            {
                new EndpointAddress(envelope.Recipient.Id, EndpointKind.User).Key
            };
        }

        if (envelope.Recipient.Kind == RecipientKind.Device)
        {
            return new(StringComparer.Ordinal)
            {
                new EndpointAddress(envelope.Recipient.Id, EndpointKind.Device).Key
            };
        }

        if (envelope.Recipient.Kind is RecipientKind.Conversation or RecipientKind.Group or RecipientKind.Channel)
        {
            if (_conversationStore is null)
            {
                throw new InvalidOperationException("Group and channel routing requires an IConversationStore.");
            }

            // The recipient id is tried first and envelope.ConversationId second, so a null from
            // the first lookup still routes by conversation.
            Conversation? conversation = await _conversationStore.GetAsync(envelope.Recipient.Id, cancellationToken).ConfigureAwait(false)
                ?? await _conversationStore.GetAsync(envelope.ConversationId, cancellationToken).ConfigureAwait(false);
            if (conversation is null)
            {
                throw new InvalidOperationException($"Conversation '{envelope.ConversationId}' was not found for in-memory routing.");
            }

            // Only Active participants are targeted, and keys are compared ordinally.
            return conversation.Participants
                .Where(participant => participant.Status == ConversationParticipantStatus.Active)
                .Select(participant => participant.Endpoint.Key)
                .ToHashSet(StringComparer.Ordinal);
        }

        // Any other recipient kind gives an empty set, so the envelope reaches nobody and no error
        // is raised.
        return new(StringComparer.Ordinal);
    }
}
