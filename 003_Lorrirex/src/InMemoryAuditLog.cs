/*
 * Keeps audit events in a bounded in-memory queue, stamping each with an increasing id and
 * dropping the oldest once capacity is exceeded. ListAsync returns events newest-first by
 * timestamp, while QueryAsync filters on event fields and pages by id with a cursor.
 */
namespace Lorrirex;

/// <summary>In-memory implementation suitable for development.</summary>
public sealed class InMemoryAuditLog : IAuditLog, IAuditQuery
{
    private readonly int _capacity;
    private readonly System.Collections.Concurrent.ConcurrentQueue<AuditRecord> _events = new();
    private long _lastId;

    public InMemoryAuditLog(int capacity = 10_000)
    {
        // A zero or negative capacity becomes 1.
        _capacity = Math.Max(1, capacity);
    }

    public ValueTask AppendAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);
        cancellationToken.ThrowIfCancellationRequested();
        // The interlocked increment gives each concurrent append a distinct id, starting at 1.
        var id = Interlocked.Increment(ref _lastId);
        _events.Enqueue(new AuditRecord(id, auditEvent));
        // Drops the oldest records until the count is back within capacity; with capacity 2, a
        // third append removes id 1.
        while (_events.Count > _capacity && _events.TryDequeue(out _)) { }
        return ValueTask.CompletedTask;
    }

    public ValueTask<IReadOnlyList<AuditEvent>> ListAsync(
        int limit,
        DateTimeOffset? before = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The before bound is exclusive, and results are ordered by event time rather than by id.
        var results = _events
            .Select(record => record.Event)
            .Where(e => !before.HasValue || e.At < before.Value)
            .OrderByDescending(e => e.At)
            .Take(Math.Max(1, limit))
            .ToArray();
        return ValueTask.FromResult<IReadOnlyList<AuditEvent>>(results);
    }

    public ValueTask<AuditPage> QueryAsync(AuditQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        cancellationToken.ThrowIfCancellationRequested();
        var limit = Math.Max(1, query.Limit);
        var matched = _events
            .Where(record => query.BeforeId is null || record.Id < query.BeforeId)
            .Where(record => query.Action is null || record.Event.Action == query.Action)
            .Where(record => query.ActorUserId is null || record.Event.ActorUserId == query.ActorUserId)
            .Where(record => query.Target is null || record.Event.Target == query.Target)
            .Where(record => query.From is null || record.Event.At >= query.From)
            .Where(record => query.To is null || record.Event.At < query.To)
            .OrderByDescending(record => record.Id)
            .Take(limit + 1)
            .ToArray();
        var items = matched.Take(limit).ToArray();
        // Fetching limit + 1 records shows whether more exist. With limit 2 and matches 9, 7 and
        // 4, the page holds 9 and 7 and the cursor is 7, so passing 7 as BeforeId resumes at 4.
        var nextCursor = matched.Length > limit ? (long?)items[^1].Id : null;
        return ValueTask.FromResult(new AuditPage(items, nextCursor));
    }
}
