/*
 * Keeps string values by key in least-recently-used order under two limits: an entry count and an
 * approximate byte size. The linked list holds the order, with the most recent entry at the front,
 * and the dictionary maps each key to its node. Both structures and the _bytes total change
 * together under _lock. Add evicts from the back until both limits hold, then raises Evicted for
 * each dropped key after releasing the lock.
 */
namespace Lorrirex.Client.Services;

/// <summary>
/// Small bounded LRU for image preview data-URLs.
/// Images are cheap to keep but not free; bound both entries and bytes.
/// </summary>
internal sealed class ImagePreviewCache
{
    private readonly int _maxEntries;
    private readonly long _maxBytes;
    private readonly object _lock = new();
    private readonly LinkedList<(string Key, string Value)> _order = new();
    private readonly Dictionary<string, LinkedListNode<(string Key, string Value)>> _nodes =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Sum of SizeOf over every stored value; it must equal that sum for eviction to stop at the
    /// right point.
    /// </summary>
    private long _bytes;

    public ImagePreviewCache(int maxEntries, long maxBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxEntries);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        _maxEntries = maxEntries;
        _maxBytes = maxBytes;
    }

    /// <summary>Fires for each preview dropped to stay within bounds.</summary>
    public event Action<string>? Evicted;

    public bool TryGet(string key, out string value)
    {
        lock (_lock)
        {
            // A hit moves the entry to the front, so it becomes the last to be evicted.
            if (_nodes.TryGetValue(key, out var node))
            {
                _order.Remove(node);
                _order.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
        }

        value = string.Empty;
        return false;
    }

    public void Add(string key, string value)
    {
        var size = SizeOf(value);
        // With maxBytes 100, a 60-char value costs 120 bytes and is not stored. Any entry already
        // under the key stays unchanged.
        if (size > _maxBytes)
        {
            return;
        }

        List<string>? dropped = null;
        lock (_lock)
        {
            if (_nodes.Remove(key, out var existing))
            {
                _order.Remove(existing);
                _bytes -= SizeOf(existing.Value.Value);
            }

            _nodes[key] = _order.AddFirst((key, value));
            _bytes += size;

            // Example with maxBytes 100: entries of 40 and 40 bytes plus a new 30-byte entry make
            // 110, so the oldest 40 is evicted, leaving 70. The new entry at the front fits on its
            // own, so it never evicts itself.
            while (_nodes.Count > _maxEntries || _bytes > _maxBytes)
            {
                var last = _order.Last;
                if (last is null)
                {
                    break;
                }

                _order.RemoveLast();
                _nodes.Remove(last.Value.Key);
                _bytes -= SizeOf(last.Value.Value);
                (dropped ??= []).Add(last.Value.Key);
            }
        }

        // Handlers run outside the lock, so they can call back into the cache.
        if (dropped is not null)
        {
            var evicted = Evicted;
            if (evicted is not null)
            {
                foreach (var droppedKey in dropped)
                {
                    evicted(droppedKey);
                }
            }
        }
    }

    /// <summary>
    /// Clear raises no Evicted events.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _order.Clear();
            _nodes.Clear();
            _bytes = 0;
        }
    }

    // UTF-16 chars dominate the data-URL footprint; ×2 is the real heap cost.
    private static long SizeOf(string value) => (long)value.Length * 2;
}
