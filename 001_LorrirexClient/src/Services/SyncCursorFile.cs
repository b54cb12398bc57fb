using System.Text.Json;

namespace Lorrirex.Client.Services;

/// <summary>
/// Persists the sync cursors next to the client database as
/// <c>&lt;database&gt;.sync</c>, so a client returning after days away is
/// incremental rather than a full reconcile.
/// </summary>
internal sealed class SyncCursorFile
{
    private const long FlushIntervalMs = 2000;

    private readonly string _path;
    private readonly ConversationSyncTracker _tracker;
    private readonly object _sync = new();
    private bool _dirty;
    private bool _writeScheduled;

    public SyncCursorFile(string databasePath, ConversationSyncTracker tracker)
    {
        _path = PathFor(databasePath);
        _tracker = tracker;
    }

    public static string PathFor(string databasePath) => databasePath + ".sync";

    /// <summary>Cursors left by an earlier run. Absent or corrupt is fine: empty.</summary>
    public IReadOnlyDictionary<string, long> Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                // A file holding JSON null deserializes to null and falls through to the empty
                // result below.
                var loaded = JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(_path));
                if (loaded is not null)
                {
                    return loaded;
                }
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A cursor we cannot read only costs a wider pull; never a crash.
        }
        // Ordinal comparer so keys match exactly as written; note a successfully loaded dictionary
        // uses the default comparer instead.
        return new Dictionary<string, long>(StringComparer.Ordinal);
    }

    /// <summary>Mark dirty now; flush a moment later, so a burst of entities is one write.</summary>
    public void MarkChanged()
    {
        lock (_sync)
        {
            _dirty = true;
            // A flush is already pending and will pick up this change, so only the first mark in a
            // burst schedules one.
            if (_writeScheduled)
            {
                return;
            }
            _writeScheduled = true;
        }

        // Runs outside the lock; with a 2000 ms interval, any number of marks within two seconds
        // produce a single write.
        _ = Task.Delay(TimeSpan.FromMilliseconds(FlushIntervalMs))
            .ContinueWith(_ => Flush(), TaskScheduler.Default);
    }

    public void Flush()
    {
        lock (_sync)
        {
            // Cleared before the dirty check so a mark arriving after this flush schedules a new
            // one.
            _writeScheduled = false;
            if (!_dirty)
            {
                return;
            }

            try
            {
                var snapshot = _tracker.Snapshot();
                var json = JsonSerializer.Serialize(snapshot);
                var temp = _path + ".tmp";
                // Write to a temp file then move over the target, so a crash mid-write leaves the
                // previous cursor file intact.
                File.WriteAllText(temp, json);
                File.Move(temp, _path, overwrite: true);
                // Stays dirty when the write fails, so the next flush retries.
                _dirty = false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A lost cursor costs a wider pull next time, nothing more.
            }
        }
    }
}
