using System.Collections.Concurrent;

namespace Lorrirex;

/// <summary>One contact relationship as listed for the viewing user.</summary>
public sealed record LorrirexContactEntry(
    LorrirexUser User,
    LorrirexContactState State,
    DateTimeOffset Since);

/// <summary>Request payload for adding or answering a contact.</summary>
public sealed record LorrirexContactRequest(string UserName);

/// <summary>An in-memory store of contact rows.</summary>
public sealed class InMemoryContactStore : IContactStore
{
    /// <summary>
    /// Keyed by (owner, contact), so each direction of a relationship is its own row and the two
    /// can differ.
    /// </summary>
    private readonly ConcurrentDictionary<(string, string), LorrirexContact> _rows = new();

    // Row updates are read-match-write operations under concurrent access.
    private readonly object _writeLock = new();

    public ValueTask<LorrirexContact?> GetAsync(string userId, string contactUserId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _rows.TryGetValue((userId, contactUserId), out var row);
        return ValueTask.FromResult(row);
    }

    public ValueTask<IReadOnlyList<LorrirexContact>> ListAsync(string userId, int maxCount, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var ordered = _rows.Values
            .Where(row => string.Equals(row.UserId, userId, StringComparison.Ordinal))
            // Accepted rows first, then blocked, outgoing and the rest. Most recent first inside a
            // rank; name breaks the remaining ties.
            .OrderBy(row => ListingRank(row.State))
            .ThenByDescending(row => row.Since)
            .ThenBy(row => row.ContactUserId, StringComparer.Ordinal);

        // A zero or negative maxCount yields an empty list rather than throwing.
        return ValueTask.FromResult<IReadOnlyList<LorrirexContact>>(ordered.Take(Math.Max(0, maxCount)).ToArray());
    }

    /// <summary>
    /// Lower ranks sort first in listings; any state not named here, including incoming requests,
    /// shares the last rank.
    /// </summary>
    internal static int ListingRank(LorrirexContactState state) => state switch
    {
        LorrirexContactState.Accepted => 0,
        LorrirexContactState.Blocked => 1,
        LorrirexContactState.Outgoing => 2,
        _ => 3
    };

    /// <summary>
    /// Scans every row, so the cost grows with the whole store rather than with one user's
    /// contacts.
    /// </summary>
    public ValueTask<int> CountAsync(string userId, LorrirexContactState state, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_rows.Values.Count(row => string.Equals(row.UserId, userId, StringComparison.Ordinal) && row.State == state));
    }

    /// <summary>
    /// Both directions change under one lock, so no reader sees one side updated and the other not
    /// yet written. Passing null for either state deletes that direction's row.
    /// </summary>
    public ValueTask SetPairAsync(string userId, string otherUserId, LorrirexContactState? state, LorrirexContactState? reverseState, DateTimeOffset at, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        ArgumentException.ThrowIfNullOrWhiteSpace(otherUserId);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_writeLock)
        {
            Set(userId, otherUserId, state, at);
            Set(otherUserId, userId, reverseState, at);
        }

        return ValueTask.CompletedTask;
    }

    private void Set(string userId, string contactUserId, LorrirexContactState? state, DateTimeOffset at)
    {
        var key = (userId, contactUserId);
        // A null state removes the row.
        if (state is not { } value)
        {
            _rows.TryRemove(key, out _);
            return;
        }

        // An answer or cancel that changes nothing is idempotent and does not reset history.
        if (_rows.TryGetValue(key, out var current) && current.State == value) return;

        // Since records when the state last changed, which drives the most-recent-first ordering
        // in listings.
        _rows[key] = new LorrirexContact(userId, contactUserId, value, at);
    }
}
