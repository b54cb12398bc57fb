/*
 * Keeps call sessions in a thread-safe dictionary keyed by session id. Saving replaces any earlier
 * session with the same id, and a get returns the latest one or null. Nothing outlives the
 * process.
 */
using System.Collections.Concurrent;

namespace Lorrirex;

public sealed class InMemoryCallStore : ICallStore
{
    /// <summary>
    /// The ordinal comparer treats ids that differ only in case as different sessions.
    /// </summary>
    private readonly ConcurrentDictionary<string, CallSession> _sessions =
        new(StringComparer.Ordinal);

    public ValueTask SaveAsync(CallSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (string.IsNullOrWhiteSpace(session.Id))
        {
            throw new ArgumentException("Session id is required.", nameof(session));
        }

        // Argument errors are raised before cancellation is checked.
        cancellationToken.ThrowIfCancellationRequested();
        // Stores a copy with UpdatedAt set to now. The caller's instance keeps its old timestamp.
        _sessions[session.Id] = session with
        {
            UpdatedAt = DateTimeOffset.UtcNow,
        };
        return ValueTask.CompletedTask;
    }

    public ValueTask<CallSession?> GetAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new ArgumentException("Session id is required.", nameof(sessionId));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // An unknown id leaves session null, and that null is returned, not thrown.
        _sessions.TryGetValue(sessionId, out var session);
        return ValueTask.FromResult(session);
    }
}
