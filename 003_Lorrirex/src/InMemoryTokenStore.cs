/*
 * Holds token records in a concurrent dictionary keyed by each record's base64 hash text, compared
 * ordinally, so lookups and deletes must pass that exact hash string. Every operation runs
 * synchronously and returns a completed value task. A blank hash argument throws before
 * cancellation is checked.
 */
using System.Collections.Concurrent;

namespace Lorrirex;

/// <summary>
/// Process-local bearer token store for tests and examples.
/// </summary>
public sealed class InMemoryTokenStore : ITokenStore
{
    private readonly ConcurrentDictionary<string, LorrirexTokenRecord> _tokens = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public ValueTask SaveAsync(LorrirexTokenRecord record, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        cancellationToken.ThrowIfCancellationRequested();
        // Saving a record whose hash is already stored replaces the earlier record. The key is
        // taken from the record and is not validated here.
        _tokens[record.TokenHashBase64] = record;
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask<LorrirexTokenRecord?> GetAsync(string tokenHashBase64, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(tokenHashBase64))
        {
            throw new ArgumentException("Token hash is required.", nameof(tokenHashBase64));
        }

        cancellationToken.ThrowIfCancellationRequested();
        _tokens.TryGetValue(tokenHashBase64, out LorrirexTokenRecord? record);
        return ValueTask.FromResult(record);
    }

    /// <inheritdoc />
    public ValueTask DeleteAsync(string tokenHashBase64, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(tokenHashBase64))
        {
            throw new ArgumentException("Token hash is required.", nameof(tokenHashBase64));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Deleting a hash that is not stored does nothing and raises no error, so repeated deletes
        // are allowed.
        _tokens.TryRemove(tokenHashBase64, out _);
        return ValueTask.CompletedTask;
    }
}
