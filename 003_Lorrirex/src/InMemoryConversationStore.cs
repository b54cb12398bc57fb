/*
 * Keeps conversations in memory by id, plus a second index from each participant's endpoint key to
 * the ids of conversations that list them, so per-participant queries scan only those candidates.
 * SaveAsync fills both maps, while DeleteAsync removes only the primary record, and CandidatesFor
 * drops index ids that no longer resolve. Records are never edited in place: changes build a new
 * record with `with` and swap it in. Snapshot saves merge read watermarks to keep the larger one,
 * and UpdateReadWatermarkAsync retries a compare-and-swap until its change lands without a
 * concurrent replacement.
 */
using System.Collections.Concurrent;

namespace Lorrirex;

public sealed class InMemoryConversationStore : IConversationStore, IPresencePeerQuery, IParticipantConversationIds
{
    /// <summary>
    /// Primary store of the latest replica per conversation id, compared ordinally.
    /// </summary>
    private readonly ConcurrentDictionary<string, Conversation> _conversations = new(StringComparer.Ordinal);
    /// <summary>
    /// Endpoint key to a set of conversation ids; the inner dictionary is used only as a set, and
    /// its byte value is always 0.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _byParticipant = new(StringComparer.Ordinal);

    /// <summary>
    /// Persists a complete conversation replica, replacing the prior record for its identifier. The store
    /// timestamps every update and indexes every participant; it never mutates the supplied conversation.
    /// </summary>
    public ValueTask SaveAsync(Conversation conversation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        if (string.IsNullOrWhiteSpace(conversation.Id))
            throw new ArgumentException("Conversation id is required.", nameof(conversation));
        if (string.IsNullOrWhiteSpace(conversation.Title))
            throw new ArgumentException("Conversation title is required.", nameof(conversation));

        cancellationToken.ThrowIfCancellationRequested();
        // UpdatedAt is always set by the store, so any caller-supplied value is discarded; the
        // result also drives the newest-first ordering in listings.
        Conversation stamped = conversation with { UpdatedAt = DateTimeOffset.UtcNow };
        // Index entries are only ever added, so a participant dropped or inactive in a later save
        // stays indexed; queries rely on HasActiveParticipant or status checks to filter them out.
        foreach (ConversationParticipant participant in stamped.Participants)
            _byParticipant.GetOrAdd(participant.Endpoint.Key, _ => new(StringComparer.Ordinal)).TryAdd(stamped.Id, 0);
        // Snapshot saves must never regress a participant's read watermark: each participant
        // keeps whichever of the existing and incoming watermarks is larger.
        _conversations.AddOrUpdate(conversation.Id, stamped,
            (_, existing) => stamped with { Participants = KeepWatermarks(existing, stamped.Participants) });
        return ValueTask.CompletedTask;
    }

    public ValueTask<Conversation?> GetAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        ValidateId(conversationId, nameof(conversationId));
        cancellationToken.ThrowIfCancellationRequested();
        // Leaves conversation null when the id is absent, which becomes the null result.
        _conversations.TryGetValue(conversationId, out Conversation? conversation);
        return ValueTask.FromResult(conversation);
    }

    public ValueTask DeleteAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        ValidateId(conversationId, nameof(conversationId));
        cancellationToken.ThrowIfCancellationRequested();
        // The participant index keeps the id, but CandidatesFor skips ids that no longer resolve.
        _conversations.TryRemove(conversationId, out _);
        return ValueTask.CompletedTask;
    }

    public ValueTask<IReadOnlyList<Conversation>> ListForParticipantAsync(EndpointAddress endpoint, int maxCount, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (maxCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxCount), "Max count must be greater than zero.");
        cancellationToken.ThrowIfCancellationRequested();
        // With maxCount 2 and three active conversations updated at t1 < t2 < t3, the result is
        // [t3, t2].
        return ValueTask.FromResult<IReadOnlyList<Conversation>>([.. CandidatesFor(endpoint)
            .Where(conversation => conversation.HasActiveParticipant(endpoint))
            .OrderByDescending(conversation => conversation.UpdatedAt)
            .Take(maxCount)]);
    }

    public ValueTask<IReadOnlyList<string>> ListIdsForParticipantAsync(EndpointAddress endpoint, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<IReadOnlyList<string>>([.. CandidatesFor(endpoint)
            .Where(conversation => conversation.HasActiveParticipant(endpoint))
            .Select(conversation => conversation.Id)]);
    }

    private IEnumerable<Conversation> CandidatesFor(EndpointAddress endpoint)
    {
        // An endpoint that was never indexed yields an empty sequence rather than an error.
        if (!_byParticipant.TryGetValue(endpoint.Key, out ConcurrentDictionary<string, byte>? ids))
            return [];
        // Ids whose record was removed map to null, and OfType drops them; the sequence is lazy
        // and reads the maps as they are while it is enumerated.
        return ids.Keys.Select(id => _conversations.TryGetValue(id, out Conversation? c) ? c! : null!).OfType<Conversation>();
    }

    public ValueTask<IReadOnlyList<string>> ListPresencePeersAsync(EndpointAddress user, int maxMembers, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<IReadOnlyList<string>>([.. LorrirexPresencePeers.FromConversations(CandidatesFor(user), user, maxMembers)]);
    }

    public ValueTask<Conversation?> FindDirectAsync(EndpointAddress first, EndpointAddress second, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        cancellationToken.ThrowIfCancellationRequested();
        // If both endpoints share a key, the set holds one element, so only a direct conversation
        // whose sole active participant is that key matches.
        HashSet<string> expected = new(StringComparer.Ordinal) { first.Key, second.Key };
        // Scanning only the first endpoint's candidates is enough because a match must include
        // both keys among its participants.
        return ValueTask.FromResult(CandidatesFor(first)
            .Where(conversation => conversation.Kind == ConversationKind.Direct)
            .Where(conversation => conversation.Participants
                .Where(participant => participant.Status == ConversationParticipantStatus.Active)
                .Select(participant => participant.Endpoint.Key)
                .ToHashSet(StringComparer.Ordinal)
                .SetEquals(expected))
            .OrderByDescending(conversation => conversation.UpdatedAt)
            .FirstOrDefault());
    }

    /// <summary>
    /// Atomically advances the participant's local read watermark, refusing stale writes.
    /// </summary>
    /// <returns><c>true</c> when the watermark advanced; <c>false</c> when the supplied read
    /// position was not newer than the stored one (or the conversation/participant was missing).</returns>
    /// <remarks>
    /// The read-modify-write is retried until the conversation is replaced without a concurrent
    /// change in between; the participant's entry is matched with
    /// <see cref="EndpointAddress.IsSameEndpoint"/>.
    /// </remarks>
    public ValueTask<bool> UpdateReadWatermarkAsync(
        string conversationId,
        EndpointAddress endpoint,
        string lastReadMessageId,
        long lastReadSequence,
        CancellationToken cancellationToken = default)
    {
        ValidateId(conversationId, nameof(conversationId));
        ArgumentNullException.ThrowIfNull(endpoint);
        cancellationToken.ThrowIfCancellationRequested();
        Conversation? current;
        ConversationParticipant? participant;
        Conversation updated;
        do
        {
            // Each pass re-reads the current record, so a retry after a lost race sees the other
            // writer's changes.
            if (!_conversations.TryGetValue(conversationId, out current))
                return ValueTask.FromResult(false);

            participant = current.FindParticipant(endpoint);
            // Stored sequence 10 with incoming 10 returns false, and 11 advances; a stored null
            // sequence compares as not greater, so any incoming value advances.
            if (participant is null ||
                participant.Status != ConversationParticipantStatus.Active ||
                lastReadSequence <= participant.LastReadSequence)
                return ValueTask.FromResult(false);

            updated = current with
            {
                Participants = current.Participants
                    .Select(existing => existing.Endpoint.IsSameEndpoint(endpoint)
                        ? existing with { LastReadMessageId = lastReadMessageId, LastReadSequence = lastReadSequence }
                        : existing)
                    .ToArray()
            };
        }
        while (!_conversations.TryUpdate(conversationId, updated, current));

        return ValueTask.FromResult(true);
    }

    private static IReadOnlyList<ConversationParticipant> KeepWatermarks(
        Conversation existing,
        IReadOnlyList<ConversationParticipant> participants) =>
        participants.Select(participant =>
        {
            // Null when the incoming participant is new to this conversation.
            ConversationParticipant? stored = existing.FindParticipant(participant.Endpoint);
            // Nothing stored to protect, so the incoming entry is kept unchanged.
            if (stored?.LastReadSequence is null && stored?.LastReadMessageId is null)
                return participant;
            // Stored 7 with incoming 9 keeps the incoming pair; incoming 5 or null copies back the
            // stored sequence 7 and its message id.
            bool incomingIsNewer = participant.LastReadSequence is { } incoming &&
                (stored!.LastReadSequence is null || incoming > stored.LastReadSequence.Value);
            return incomingIsNewer
                ? participant
                : participant with { LastReadMessageId = stored!.LastReadMessageId, LastReadSequence = stored.LastReadSequence };
        }).ToArray();

    private static void ValidateId(string value, string parameterName)
    {
        // Rejects null, empty and whitespace-only ids alike.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Value is required.", parameterName);
    }
}
