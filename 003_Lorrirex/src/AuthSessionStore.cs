/*
 * Keeps sign-in sessions that hold hashes of their refresh and access tokens, and finds them by
 * session id, by either token hash, or by user. The in-memory store keys a dictionary by session
 * id. A session is written whole through SaveAsync and is changed by saving a new record under the
 * same id. Token-hash and user lookups scan every stored session. DeleteExpiredAsync prunes
 * sessions that are past their refresh expiry or count as revoked.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrirex;

public sealed partial record LorrirexAuthSession
{
    public required string SessionId { get; init; }
    public required string UserId { get; init; }
    public required string DeviceId { get; init; }
    public string? DeviceName { get; init; }

    /// <summary>
    /// Only token hashes are kept, and the store matches a caller's hash by ordinal equality, so
    /// the caller must hash a token the same way it did before saving.
    /// </summary>
    public required string RefreshTokenHash { get; init; }
    /// <summary>
    /// After a rotation, the in-memory store still finds the session through this older hash in
    /// GetByRefreshTokenHashAsync.
    /// </summary>
    public string? PreviousRefreshTokenHash { get; init; }
    public DateTimeOffset? SupersededAt { get; init; }

    public required string AccessTokenHash { get; init; }

    /// <summary>
    /// CreatedAt and LastSeenAt default to construction time in UTC. RefreshExpiresAt has no
    /// initializer, so an unset value is the default DateTimeOffset. That is earlier than any real
    /// now, so DeleteExpiredAsync removes such a session.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset RefreshExpiresAt { get; init; }

    public DateTimeOffset? RevokedAt { get; init; }
    public string? RevokedReason { get; init; }

    /// <summary>
    /// Optional end of an elevated ("sudo mode") window.
    /// </summary>
    public DateTimeOffset? ElevatedUntil { get; init; }
}

public readonly record struct SocketSessionKey(string UserId, string SessionId);

public interface IAuthSessionStore
{
    ValueTask SaveAsync(
        LorrirexAuthSession session,
        CancellationToken cancellationToken = default);

    ValueTask<LorrirexAuthSession?> GetAsync(
        string sessionId,
        CancellationToken cancellationToken = default);

    ValueTask<LorrirexAuthSession?> GetByRefreshTokenHashAsync(
        string refreshTokenHash,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks up a session by the hash of its current access token.
    /// Returns <see langword="null"/> for unknown tokens.
    /// </summary>
    ValueTask<LorrirexAuthSession?> GetByAccessTokenHashAsync(
        string accessTokenHash,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This default interface method fetches ids one at a time through GetAsync and skips ids that
    /// are not found. The result therefore keeps input order, can be shorter than the input, and
    /// repeats a session once for each duplicate id.
    /// </summary>
    async ValueTask<IReadOnlyList<LorrirexAuthSession>> GetManyAsync(
        IReadOnlyCollection<string> sessionIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sessionIds);

        var sessions = new List<LorrirexAuthSession>(sessionIds.Count);

        foreach (var id in sessionIds)
        {
            var session = await GetAsync(id, cancellationToken).ConfigureAwait(false);
            if (session is not null)
                sessions.Add(session);
        }

        return sessions;
    }

    ValueTask<IReadOnlyList<LorrirexAuthSession>> ListForUserAsync(
        string userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes (or hard-marks) all sessions whose <c>RefreshExpiresAt</c> is in the past
    /// or which are already revoked.
    /// </summary>
    ValueTask<int> DeleteExpiredAsync(
        DateTimeOffset now,
        CancellationToken cancellationToken = default);
}

public sealed class InMemoryAuthSessionStore : IAuthSessionStore
{
    /// <summary>
    /// Ordinal comparison makes ids that differ only by letter case separate keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, LorrirexAuthSession>
        _sessions = new(StringComparer.Ordinal);

    public ValueTask SaveAsync(
        LorrirexAuthSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        cancellationToken.ThrowIfCancellationRequested();

        // The indexer overwrites any session stored under the same id, so the last save wins.
        _sessions[session.SessionId] = session;

        return ValueTask.CompletedTask;
    }

    public ValueTask<LorrirexAuthSession?> GetAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // On a miss, session stays null and the caller gets null rather than an exception.
        _sessions.TryGetValue(sessionId, out var session);

        return ValueTask.FromResult(session);
    }

    public ValueTask<LorrirexAuthSession?> GetByRefreshTokenHashAsync(
        string refreshTokenHash,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Lookups also match the previous hash of a rotated refresh token.
        return ValueTask.FromResult(
            _sessions.Values.FirstOrDefault(s =>
                string.Equals(s.RefreshTokenHash, refreshTokenHash, StringComparison.Ordinal) ||
                string.Equals(s.PreviousRefreshTokenHash, refreshTokenHash, StringComparison.Ordinal)));
    }

    public ValueTask<LorrirexAuthSession?> GetByAccessTokenHashAsync(
        string accessTokenHash,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return ValueTask.FromResult(
            _sessions.Values.FirstOrDefault(s =>
                string.Equals(s.AccessTokenHash, accessTokenHash, StringComparison.Ordinal)));
    }

    public ValueTask<IReadOnlyList<LorrirexAuthSession>> ListForUserAsync(
        string userId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // ToArray takes a snapshot, ordered most recently seen first. A user with no sessions gets
        // an empty array.
        return ValueTask.FromResult(
            (IReadOnlyList<LorrirexAuthSession>)_sessions.Values
                .Where(s => string.Equals(s.UserId, userId, StringComparison.Ordinal))
                .OrderByDescending(s => s.LastSeenAt)
                .ToArray());
    }

    public ValueTask<int> DeleteExpiredAsync(
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var removed = 0;

        // Removing while enumerating a ConcurrentDictionary does not throw. When TryRemove returns
        // false, another caller removed the entry first, so it is not counted.
        foreach (var kvp in _sessions)
        {
            // The comparison is strict, so a session whose RefreshExpiresAt equals now is kept
            // until a later sweep.
            if (kvp.Value.RefreshExpiresAt < now || kvp.Value.IsRevoked)
            {
                if (_sessions.TryRemove(kvp.Key, out _))
                    removed++;
            }
        }

        return ValueTask.FromResult(removed);
    }
}

/// <summary>
/// Read-only projection of an authenticated user and the device it signed in from.
/// </summary>
public sealed record AuthenticatedPrincipal(
    LorrirexUser User,
    LorrirexDevice Device)
{
    public EndpointAddress UserEndpoint => User.Address;

    /// <summary>
    /// The <see cref="LorrirexAuthSession.SessionId"/> this principal was resolved from, if any.
    /// </summary>
    public string? SessionId { get; init; }

    /// <summary>When the resolved session's current access token expires, if any.</summary>
    public DateTimeOffset? AccessTokenExpiresAt { get; init; }
}

public sealed record RevokedSessionInfo(
    string SessionId,
    string UserId,
    string DeviceId,
    string? DeviceName);
