using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Lorrirex;

/// <summary>
/// Bounded dedup of relayed fragments so a flooded mesh stops re-forwarding the same packet.
/// Keyed by a digest of the raw fragment bytes, so a malicious sender cannot poison other
/// fragments of the same logical message. Not thread safe by itself; the transport serializes access.
/// </summary>
internal sealed class BleMeshSeenCache
{
    private readonly HashSet<(Guid FrameId, ushort Index, ushort Count, long SliceHash)> _seen;
    private readonly Queue<(Guid FrameId, ushort Index, ushort Count, long SliceHash)> _order;
    private readonly int _capacity;

    public BleMeshSeenCache(int capacity)
    {
        // Capacity is at least 16, even for a zero or negative setting.
        _capacity = Math.Max(16, capacity);
        _seen = [];
        _order = new();
    }

    /// <summary>Returns true when the fragment is new; false when it was already seen.</summary>
    public bool TryMark(in BleMeshFragment fragment)
    {
        // The slice hash is in the key, so a forged fragment with the same id and index but other
        // bytes counts as new, not as a duplicate of the real one.
        var key = (fragment.FrameId, fragment.Index, fragment.Count, SliceHash(fragment.Payload.Span));
        if (!_seen.Add(key))
        {
            return false;
        }

        _order.Enqueue(key);
        while (_order.Count > _capacity)
        {
            // First-in, first-out eviction keeps memory at the capacity. An evicted fragment that
            // arrives again is treated as new.
            _seen.Remove(_order.Dequeue());
        }

        return true;
    }

    /// <summary>Drops dedup records for one logical frame, so an incomplete expired frame
    /// does not poison a later resend of the same message.</summary>
    public void Forget(BleMeshFrameKey key)
    {
        // Forget removes from the set only. The queue keeps the stale keys until they are
        // dequeued, and removing them then is harmless.
        _seen.RemoveWhere(entry => entry.FrameId == key.FrameId && entry.Count == key.Count);
    }

    public void Clear()
    {
        _seen.Clear();
        _order.Clear();
    }

    private static long SliceHash(ReadOnlySpan<byte> slice)
    {
        Span<byte> digest = stackalloc byte[32];
        SHA256.HashData(slice, digest);
        // Only the first 8 digest bytes are kept as the key; these are fixed for a given slice.
        return BinaryPrimitives.ReadInt64LittleEndian(digest);
    }
}
