/*
 * Keeps credential records in one process-local concurrent dictionary keyed by user id with
 * ordinal comparison, so a later save for the same user replaces the earlier record and a lookup
 * for an unsaved id returns null. Both methods finish synchronously and return value tasks that
 * are already complete.
 */
using System.Collections.Concurrent;

namespace Lorrirex;

/// <summary>
/// Process-local credential store for tests and package examples.
/// </summary>
public sealed class InMemoryCredentialStore : ICredentialStore
{
    private readonly ConcurrentDictionary<string, LorrirexCredentialRecord> _credentials = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public ValueTask SaveAsync(LorrirexCredentialRecord record, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        cancellationToken.ThrowIfCancellationRequested();
        // Indexer assignment is an upsert, so the last save for a user id wins.
        _credentials[record.UserId] = record;
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask<LorrirexCredentialRecord?> GetAsync(string userId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException("User id is required.", nameof(userId));
        }

        cancellationToken.ThrowIfCancellationRequested();
        _credentials.TryGetValue(userId, out LorrirexCredentialRecord? record);
        return ValueTask.FromResult(record);
    }
}
