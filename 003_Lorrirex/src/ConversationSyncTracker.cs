namespace Lorrirex;

/// <summary>
/// Keeps the client's per-conversation cursor honest: it moves only along revisions the client
/// actually applied, and holds back a delta that chains from a revision it never saw.
/// </summary>
/// <remarks>
/// <para>
/// A delta that jumps the chain is parked, and the conversation counts as having a known gap. The
/// cursor only moves past the gap when the missing revisions have been applied through
/// <see cref="Advance"/>, or when <see cref="SettleUpTo"/> accepts the held deltas as confirmed.
/// </para>
/// </remarks>
public sealed class ConversationSyncTracker
{
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly Dictionary<string, long> _cursors = new(StringComparer.Ordinal);

    /// <summary>
    /// Deltas that cannot yet be applied: <c>revision</c> → (<c>previousRevision</c>, arrival time).
    /// </summary>
    private readonly Dictionary<string, SortedDictionary<long, (long previous, DateTimeOffset at)>> _pending = new(StringComparer.Ordinal);

    public ConversationSyncTracker(TimeProvider? timeProvider = null)
    {
        // An injectable clock lets arrival times and grace periods be driven in tests.
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Raised whenever a cursor moves.</summary>
    public event Action? CursorsChanged;

    /// <summary>The tracker's clock.</summary>
    public DateTimeOffset Now => _time.GetUtcNow();

    /// <summary>The revision the client holds projections for, or <see langword="null"/> if untracked.</summary>
    public long? CursorOf(string conversationId)
    {
        lock (_gate)
        {
            return _cursors.TryGetValue(conversationId, out var cursor) ? cursor : null;
        }
    }

    /// <summary>A defensive copy of every tracked cursor, for persistence and diagnostics.</summary>
    public IReadOnlyDictionary<string, long> Snapshot()
    {
        lock (_gate)
        {
            // A copy, so callers can enumerate it without holding the lock while cursors keep
            // moving.
            return new Dictionary<string, long>(_cursors, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Seed cursors loaded from a previous run. A cursor that is already tracked is kept, so seeding
    /// after the connection is up cannot roll a live cursor back.
    /// </summary>
    public void Seed(IEnumerable<KeyValuePair<string, long>> cursors)
    {
        ArgumentNullException.ThrowIfNull(cursors);
        lock (_gate)
        {
            foreach (var (conversationId, revision) in cursors)
            {
                // Negative persisted values are clamped to 0.
                _cursors.TryAdd(conversationId, Math.Max(0, revision));
            }
        }
    }

    /// <summary>The client left a conversation; nothing about it is owed any more.</summary>
    public void Forget(string conversationId)
    {
        bool removed;
        lock (_gate)
        {
            removed = _cursors.Remove(conversationId);
            _pending.Remove(conversationId);
        }
        if (removed)
        {
            // The event fires only if a cursor existed. Dropping held deltas alone is not
            // announced.
            CursorsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Record a delta and, if it chains from the cursor, advance the cursor — all under one lock, so
    /// a concurrent fetch-path apply cannot interleave between the chain check and the advance.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when the conversation has a known gap after this delta: either the
    /// delta itself was parked, or deltas held earlier are still waiting.
    /// </returns>
    public bool Observe(string conversationId, long? previousRevision, long revision)
    {
        ArgumentException.ThrowIfNullOrEmpty(conversationId);

        // A delta with no previous revision, or without a positive revision, is not tracked.
        if (previousRevision is null || revision <= 0)
        {
            return false;
        }

        bool advanced;
        bool hasGap;
        lock (_gate)
        {
            if (!_cursors.TryGetValue(conversationId, out var cursor))
            {
                // No cursor means the client never held this conversation, so there is no gap to
                // report. Start tracking it here.
                _cursors[conversationId] = revision;
                advanced = true;
                hasGap = false;
            }
            else if (revision <= cursor)
            {
                // Already applied.
                advanced = false;
                hasGap = HasGapLocked(conversationId);
            }
            else if (previousRevision.Value <= cursor)
            {
                _cursors[conversationId] = revision;
                DrainLocked(conversationId);
                advanced = true;
                hasGap = HasGapLocked(conversationId);
            }
            else
            {
                // The delta chains from a revision the client never applied. Park it until the
                // missing revisions are applied or settled.
                if (!_pending.TryGetValue(conversationId, out var heldBack))
                {
                    heldBack = new();
                    _pending[conversationId] = heldBack;
                }
                // For a duplicate revision, the first arrival's previous revision and time are
                // kept, so a repeat does not reset how long the gap has been known.
                heldBack.TryAdd(revision, (previousRevision.Value, _time.GetUtcNow()));
                advanced = false;
                hasGap = true;
            }
        }

        // The event is raised after the lock is released, so handlers never run while holding it.
        if (advanced)
        {
            CursorsChanged?.Invoke();
        }

        return hasGap;
    }

    /// <summary>
    /// Move the cursor after applying a projection fetched from the relay. Only ever moves forward,
    /// and drains anything that the move now makes applicable.
    /// </summary>
    public void Advance(string conversationId, long revision)
    {
        ArgumentException.ThrowIfNullOrEmpty(conversationId);

        bool advanced;
        lock (_gate)
        {
            var cursor = _cursors.TryGetValue(conversationId, out var known) ? known : 0L;
            // An untracked conversation starts being tracked even when the revision is not
            // positive. Math.Max then stores at least 0.
            advanced = revision > cursor || !_cursors.ContainsKey(conversationId);

            if (advanced)
            {
                _cursors[conversationId] = Math.Max(cursor, revision);
            }

            // Drain even when the fetched revision was not ahead of the existing cursor.
            advanced |= DrainLocked(conversationId);
        }

        if (advanced)
        {
            CursorsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Treat every held delta that arrived at or before <paramref name="askedAt"/> as confirmed:
    /// move the cursor to the highest of them, then drain.
    /// </summary>
    public void SettleUpTo(string conversationId, DateTimeOffset askedAt)
    {
        ArgumentException.ThrowIfNullOrEmpty(conversationId);

        var advanced = false;
        lock (_gate)
        {
            if (_pending.TryGetValue(conversationId, out var heldBack))
            {
                // Keys come out in ascending order, so confirmed[^1] is the highest confirmed
                // revision.
                var confirmed = heldBack.Where(entry => entry.Value.at <= askedAt)
                    .Select(entry => entry.Key)
                    .ToArray();
                // A conversation with no cursor is not moved here, and DrainLocked then leaves its
                // held deltas untouched.
                if (confirmed.Length > 0
                    && _cursors.TryGetValue(conversationId, out var cursor)
                    && confirmed[^1] > cursor)
                {
                    _cursors[conversationId] = confirmed[^1];
                    advanced = true;
                }

                advanced |= DrainLocked(conversationId);
            }
        }

        if (advanced)
        {
            CursorsChanged?.Invoke();
        }
    }

    /// <summary>Conversations whose oldest held delta arrived more than <paramref name="grace"/> ago.</summary>
    public IReadOnlyList<string> GapsOlderThan(TimeSpan grace)
    {
        // The cutoff is taken before locking. With a grace of 30 seconds, a delta that arrived 45
        // seconds ago is reported and one that arrived 20 seconds ago is not.
        var cutoff = _time.GetUtcNow() - grace;
        lock (_gate)
        {
            // Only the oldest held delta decides, so a later arrival does not hide an old gap.
            return _pending.Where(entry => entry.Value.Count > 0
                && entry.Value.Values.Min(value => value.at) <= cutoff)
                .Select(entry => entry.Key)
                .ToArray();
        }
    }

    public bool HasGaps
    {
        get
        {
            lock (_gate)
            {
                return _pending.Values.Any(pending => pending.Count > 0);
            }
        }
    }

    /// <summary>
    /// Apply every held delta that now chains from the cursor, cascading across several held
    /// revisions.
    /// </summary>
    /// <returns><see langword="true"/> if the cursor moved.</returns>
    private bool DrainLocked(string conversationId)
    {
        if (!_pending.TryGetValue(conversationId, out var heldBack)
            || !_cursors.TryGetValue(conversationId, out var cursor))
        {
            return false;
        }

        var from = cursor;
        // Example: cursor 5, held 7 (previous 5) and 9 (previous 7). The first pass moves the
        // cursor to 7, then to 9, and the next pass finds nothing more to drain.
        for (var drained = true; drained;)
        {
            drained = false;
            foreach (var (revision, (previous, _)) in heldBack.ToArray())
            {
                // Held revisions the cursor has reached are dropped even when they were never
                // chained, so they cannot be applied later.
                if (revision <= cursor)
                {
                    // Already covered by the cursor.
                    heldBack.Remove(revision);
                }
                else if (previous <= cursor)
                {
                    cursor = revision;
                    heldBack.Remove(revision);
                    drained = true;
                }
            }
        }

        // Written back even when unchanged. The callers have already checked that the cursor
        // exists.
        _cursors[conversationId] = cursor;
        // An empty entry is removed so that HasGaps and GapsOlderThan only ever see conversations
        // that are really waiting.
        if (heldBack.Count == 0)
        {
            _pending.Remove(conversationId);
        }

        return cursor != from;
    }

    private bool HasGapLocked(string conversationId) =>
        _pending.TryGetValue(conversationId, out var heldBack) && heldBack.Count > 0;
}
