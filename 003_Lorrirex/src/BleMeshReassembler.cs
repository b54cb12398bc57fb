namespace Lorrirex;

/// <summary>
/// Identifies a frame under reassembly: the sender's frame id plus the announced fragment count,
/// so frames sharing an id but announcing a different fragment count are never mixed.
/// </summary>
internal readonly record struct BleMeshFrameKey(Guid FrameId, ushort Count);

/// <summary>
/// Reassembles fragmented mesh frames. Not thread safe by itself; the transport serializes
/// access. Bounded three ways so a hostile or buggy peer cannot run the process out of memory:
/// stale frames expire (<see cref="EvictStale"/>), incomplete frames are capped and the oldest
/// is dropped first (<see cref="Add"/>), and frame size/fragment count are checked up front.
/// </summary>
internal sealed class BleMeshReassembler
{
    private readonly TimeSpan _timeout;
    private readonly int _maxConcurrent;
    private readonly int _maxFrameBytes;
    private readonly int _maxFragmentCount;
    private readonly Action<BleMeshFrameKey>? _onDiscarded;
    private readonly Dictionary<BleMeshFrameKey, PendingFrame> _pending = [];

    /// <param name="minimumSliceBytes">
    /// Smallest payload slice any mesh radio is expected to emit
    /// (packet size minus <see cref="BleMeshFraming.HeaderBytes"/>, i.e. the transport's
    /// <c>MinimumPacketBytes</c> minus the fragment header). Bounds the fragment count a
    /// legitimate sender can claim, so a forged count cannot make the reassembler allocate a
    /// part array out of proportion to the permitted frame size.
    /// </param>
    public BleMeshReassembler(
        TimeSpan timeout,
        int maxConcurrent,
        int maxFrameBytes,
        int minimumSliceBytes = 40,
        Action<BleMeshFrameKey>? onDiscarded = null)
    {
        _timeout = timeout;
        // Both limits are at least 1, so EvictOldestIfFull always has room, and the division below
        // never divides by zero.
        _maxConcurrent = Math.Max(1, maxConcurrent);
        _maxFrameBytes = Math.Max(1, maxFrameBytes);

        var sliceBytes = Math.Max(1, minimumSliceBytes);
        // Ceiling division: with the default 96 KiB limit and 40-byte slices, 98304 / 40 gives at
        // most 2458 fragments, so the Parts array stays bounded.
        _maxFragmentCount = Math.Max(1, (_maxFrameBytes + sliceBytes - 1) / sliceBytes);
        _onDiscarded = onDiscarded;
    }

    /// <summary>Fragment count above which a frame is rejected as implausible for the size policy.</summary>
    public int MaxFragmentCount => _maxFragmentCount;

    /// <summary>Frames currently waiting for more fragments.</summary>
    public int PendingCount => _pending.Count;

    /// <summary>
    /// Adds a fragment and returns the assembled payload once every fragment of the frame is
    /// present; otherwise null. A duplicate fragment with identical bytes is ignored; a
    /// conflicting duplicate aborts the frame (a peer is lying or corrupting it).
    /// </summary>
    public byte[]? Add(in BleMeshFragment fragment, DateTimeOffset now)
    {
        // Eviction runs again here, so direct callers of Add also respect the timeout.
        EvictStale(now);

        // An oversized count is rejected before any array of that length is allocated.
        if (fragment.Count > _maxFragmentCount || fragment.Index >= fragment.Count)
        {
            return null;
        }

        var key = new BleMeshFrameKey(fragment.FrameId, fragment.Count);
        if (!_pending.TryGetValue(key, out var pending))
        {
            // A single-fragment frame completes at once, without taking a concurrency slot. Its
            // size is still checked against the frame limit.
            if (fragment.Count == 1)
            {
                // Single-packet frame: no state needed.
                return fragment.Payload.Length > _maxFrameBytes
                    ? null
                    : fragment.Payload.ToArray();
            }

            // Eviction only happens when a new multi-part frame needs a slot; adding to an
            // existing frame never evicts.
            EvictOldestIfFull();
            pending = new PendingFrame { Parts = new byte[fragment.Count][], FirstSeenAt = now };
            _pending.Add(key, pending);
        }

        var existing = pending.Parts[fragment.Index];
        if (existing is not null)
        {
            // Identical duplicates are ignored, while a conflicting one discards the whole frame
            // and its dedup records.
            if (!fragment.Payload.Span.SequenceEqual(existing))
            {
                Discard(key);
            }

            return null;
        }

        // This is a running total, so a frame is dropped as soon as it exceeds the limit, not
        // after buffering it all.
        if (pending.ReceivedBytes + fragment.Payload.Length > _maxFrameBytes)
        {
            Discard(key);
            return null;
        }

        pending.Parts[fragment.Index] = fragment.Payload.ToArray();
        pending.ReceivedCount++;
        pending.ReceivedBytes += fragment.Payload.Length;

        if (pending.ReceivedCount < pending.Parts.Length)
        {
            return null;
        }

        // Every slot is filled once ReceivedCount reaches Parts.Length, because each index is
        // counted only once.
        _pending.Remove(key);
        var assembled = new byte[pending.ReceivedBytes];
        var offset = 0;
        foreach (var part in pending.Parts)
        {
            part.CopyTo(assembled, offset);
            offset += part.Length;
        }

        return assembled;
    }

    /// <summary>
    /// Clear does not call the discard callback; the transport clears the seen cache alongside it.
    /// </summary>
    public void Clear() => _pending.Clear();

    private void Discard(BleMeshFrameKey key)
    {
        if (_pending.Remove(key))
        {
            _onDiscarded?.Invoke(key);
        }
    }

    /// <summary>Drops incomplete frames whose window has lapsed.</summary>
    public void EvictStale(DateTimeOffset now)
    {
        List<BleMeshFrameKey>? stale = null;
        foreach (var (key, frame) in _pending)
        {
            // The window starts at the first fragment of a frame, not the last, so a slow trickle
            // of fragments cannot keep a frame alive.
            if (now - frame.FirstSeenAt >= _timeout)
            {
                (stale ??= []).Add(key);
            }
        }

        if (stale is not null)
        {
            // Keys are collected first and removed afterwards, because a Dictionary cannot be
            // modified while it is being enumerated.
            foreach (var key in stale)
            {
                Discard(key);
            }
        }
    }

    private void EvictOldestIfFull()
    {
        if (_pending.Count < _maxConcurrent)
        {
            return;
        }

        var oldestKey = default(BleMeshFrameKey);
        var oldest = DateTimeOffset.MaxValue;
        foreach (var (key, frame) in _pending)
        {
            if (frame.FirstSeenAt < oldest)
            {
                oldest = frame.FirstSeenAt;
                oldestKey = key;
            }
        }

        Discard(oldestKey);
    }

    private sealed class PendingFrame
    {
        public required byte[][] Parts { get; init; }
        public int ReceivedCount { get; set; }
        public long ReceivedBytes { get; set; }
        public required DateTimeOffset FirstSeenAt { get; init; }
    }
}
