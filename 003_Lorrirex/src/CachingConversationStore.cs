/*
 * Wraps an inner conversation store with a bounded in-memory cache of conversations keyed by id,
 * serving GetAsync hits from memory and filling the cache on misses. A shared epoch counter links
 * reads and writes: each invalidation and each successful watermark update bumps it, and a read
 * caches its result only if the epoch has not moved since the read began. Listing and
 * direct-lookup queries always go to the inner store. The presence-peer and id queries use the
 * inner store's own implementation when it has one, and otherwise derive the answer from a full
 * participant listing.
 */
using System.Collections.Concurrent;

namespace Lorrirex;

// A read-through cache over a conversation store: reads are served from memory, and anything that
// writes through this instance invalidates first, awaits the inner write, and then invalidates again.
public sealed class CachingConversationStore : IConversationStore, IPresencePeerQuery, IParticipantConversationIds
{
    private readonly IConversationStore _inner;
    private readonly int _capacity;
    /// <summary>
    /// Number of cached entries. It changes only when TryAdd or TryRemove actually succeeds, so it
    /// follows the dictionary size without a lock.
    /// </summary>
    private int _count;
    /// <summary>
    /// One counter shared by all ids, so a write to any conversation stops concurrent reads of
    /// every id from being cached.
    /// </summary>
    private long _epoch;
    private readonly ConcurrentDictionary<string, Conversation> _cache = new(StringComparer.Ordinal);

    public CachingConversationStore(IConversationStore inner, int capacity = 100_000)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        // A capacity below 16 is raised to 16; for example, 5 becomes 16.
        _capacity = Math.Max(16, capacity);
    }

    public async ValueTask<Conversation?> GetAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        if (_cache.TryGetValue(conversationId, out var cached)) return cached;

        // Snapshot taken before the inner read. If an invalidation lands while the read is
        // awaited, the fetched copy may predate that write, so it is returned but not cached. Null
        // results are never cached, so a missing id goes to the inner store every time.
        var epoch = Interlocked.Read(ref _epoch);
        var value = await _inner.GetAsync(conversationId, cancellationToken).ConfigureAwait(false);
        if (value is not null && Interlocked.Read(ref _epoch) == epoch)
        {
            // At or over capacity, Shed frees room before the add.
            if (Volatile.Read(ref _count) >= _capacity) Shed();
            if (_cache.TryAdd(conversationId, value)) Interlocked.Increment(ref _count);
        }

        return value;
    }

    public async ValueTask SaveAsync(Conversation conversation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        Invalidate(conversation.Id);
        try
        {
            await _inner.SaveAsync(conversation, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the inner save throws or is cancelled, dropping any copy a reader
            // cached during the await.
            Invalidate(conversation.Id);
        }
    }

    public async ValueTask DeleteAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        Invalidate(conversationId);
        try
        {
            await _inner.DeleteAsync(conversationId, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Invalidate(conversationId);
        }
    }

    public ValueTask<IReadOnlyList<Conversation>> ListForParticipantAsync(EndpointAddress endpoint, int maxCount, CancellationToken cancellationToken = default)
        => _inner.ListForParticipantAsync(endpoint, maxCount, cancellationToken);

    public ValueTask<Conversation?> FindDirectAsync(EndpointAddress first, EndpointAddress second, CancellationToken cancellationToken = default)
        => _inner.FindDirectAsync(first, second, cancellationToken);

    public async ValueTask<IReadOnlyList<string>> ListPresencePeersAsync(EndpointAddress user, int maxMembers, CancellationToken cancellationToken = default)
    {
        if (_inner is IPresencePeerQuery query)
        {
            return await query.ListPresencePeersAsync(user, maxMembers, cancellationToken).ConfigureAwait(false);
        }

        // This fallback reads all of the user's conversations without a limit and only then
        // applies maxMembers.
        var conversations = await _inner.ListForParticipantAsync(user, int.MaxValue, cancellationToken).ConfigureAwait(false);
        return LorrirexPresencePeers.FromConversations(conversations, user, maxMembers).ToArray();
    }

    public async ValueTask<IReadOnlyList<string>> ListIdsForParticipantAsync(EndpointAddress endpoint, CancellationToken cancellationToken = default)
    {
        if (_inner is IParticipantConversationIds ids)
        {
            return await ids.ListIdsForParticipantAsync(endpoint, cancellationToken).ConfigureAwait(false);
        }

        // This fallback lists full conversations with no limit and keeps only their ids.
        var conversations = await _inner.ListForParticipantAsync(endpoint, int.MaxValue, cancellationToken).ConfigureAwait(false);
        return conversations.Select(conversation => conversation.Id).ToArray();
    }

    public async ValueTask<bool> UpdateReadWatermarkAsync(string conversationId, EndpointAddress endpoint, string lastReadMessageId, long lastReadSequence, CancellationToken cancellationToken = default)
    {
        var updated = await _inner.UpdateReadWatermarkAsync(conversationId, endpoint, lastReadMessageId, lastReadSequence, cancellationToken).ConfigureAwait(false);
        if (updated)
        {
            // A read in flight may hold the copy from before the update; the new epoch stops it
            // from being cached.
            Interlocked.Increment(ref _epoch);
        }

        // Only the participant matching the endpoint gets the new watermark; the others are copied
        // unchanged.
        if (updated && _cache.TryGetValue(conversationId, out var cached))
        {
            // Refresh the cached copy in place rather than evicting it; a concurrent change wins.
            var refreshed = cached with
            {
                Participants = cached.Participants
                    .Select(participant => participant.Endpoint.IsSameEndpoint(endpoint)
                        ? participant with { LastReadMessageId = lastReadMessageId, LastReadSequence = lastReadSequence }
                        : participant)
                    .ToArray()
            };
            _cache.TryUpdate(conversationId, refreshed, cached);
        }

        return updated;
    }

    public void Invalidate(string conversationId)
    {
        // The epoch moves before the removal, so a read already waiting on the inner store cannot
        // re-add the old copy afterwards.
        Interlocked.Increment(ref _epoch);
        if (_cache.TryRemove(conversationId, out _)) Interlocked.Decrement(ref _count);
    }

    private void Shed()
    {
        // Evict an arbitrary tenth rather than tracking recency.
        var budget = Math.Max(1, _capacity / 10);
        // With the default capacity of 100,000 the budget is 10,000 keys, and at capacity 16 it is
        // 1. The budget counts removal attempts, including keys another thread has already
        // removed.
        foreach (var key in _cache.Keys)
        {
            if (budget-- <= 0) return;
            if (_cache.TryRemove(key, out _)) Interlocked.Decrement(ref _count);
        }
    }
}
