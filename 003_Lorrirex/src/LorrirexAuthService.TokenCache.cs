using System.Collections.Concurrent;
using System.Diagnostics.Metrics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Lorrirex;

public sealed partial class LorrirexAuthService
{
    /// <summary>
    /// A session is elevated while a password re-check is within its window, or while its sign-in is
    /// newer than <paramref name="window"/>. Refreshing keeps the session's CreatedAt, so a refresh
    /// is not a fresh sign-in. Accounts without a password confirm by signing in again.
    /// </summary>
    public async ValueTask<LorrirexElevation> GetElevationAsync(
        AuthenticatedPrincipal principal,
        TimeSpan window,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(principal);
        var method = await _credentialStore.GetAsync(principal.User.Id, cancellationToken).ConfigureAwait(false) is null
            ? LorrirexElevation.SignInMethod
            : LorrirexElevation.PasswordMethod;
        if (_sessionStore is null || principal.SessionId is not { } sessionId
            || await _sessionStore.GetAsync(sessionId, cancellationToken).ConfigureAwait(false) is not { IsRevoked: false } session)
        {
            return new LorrirexElevation(false, null, method);
        }

        var now = DateTimeOffset.UtcNow;
        var signInUntil = session.CreatedAt + window;
        DateTimeOffset? until = session.ElevatedUntil is { } elevatedUntil && elevatedUntil > signInUntil ? elevatedUntil : signInUntil;
        return until > now ? new LorrirexElevation(true, until, method) : new LorrirexElevation(false, null, method);
    }

    /// <summary>
    /// Short-lived cache of validated access tokens, keyed by token hash. Remove and InvalidateUser
    /// bump <see cref="Epoch"/>, and Set refuses an entry read under an older epoch, so a lookup that
    /// raced an invalidation cannot cache what was just revoked.
    /// </summary>
    private sealed class TokenValidationCache(TimeSpan ttl, int capacity)
    {
        private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
        private long _epoch;

        public long Epoch => Interlocked.Read(ref _epoch);

        public bool TryGet(string tokenHash, DateTimeOffset now, out Entry entry)
        {
            if (_entries.TryGetValue(tokenHash, out entry!) && entry.CachedUntil > now && entry.TokenExpiresAt > now)
            {
                return true;
            }

            entry = null!;
            return false;
        }

        public void Set(string tokenHash, string userId, LorrirexDevice device, string? sessionId, DateTimeOffset tokenExpiresAt, long epoch, DateTimeOffset now)
        {
            if (ttl <= TimeSpan.Zero || epoch != Epoch)
            {
                return;
            }

            if (_entries.Count >= capacity)
            {
                foreach (var stale in _entries.Where(pair => pair.Value.CachedUntil <= now).Select(pair => pair.Key).ToArray())
                {
                    _entries.TryRemove(stale, out _);
                }

                if (_entries.Count >= capacity)
                {
                    return;
                }
            }

            _entries[tokenHash] = new Entry(userId, device, sessionId, tokenExpiresAt, now + ttl);
            // An invalidation that ran while this entry was written wins.
            if (epoch != Epoch)
            {
                _entries.TryRemove(tokenHash, out _);
            }
        }

        public void Remove(string tokenHash)
        {
            Interlocked.Increment(ref _epoch);
            _entries.TryRemove(tokenHash, out _);
        }

        public void InvalidateUser(string userId)
        {
            Interlocked.Increment(ref _epoch);
            foreach (var pair in _entries)
            {
                if (string.Equals(pair.Value.UserId, userId, StringComparison.Ordinal))
                {
                    _entries.TryRemove(pair.Key, out _);
                }
            }
        }

        public sealed record Entry(string UserId, LorrirexDevice Device, string? SessionId, DateTimeOffset TokenExpiresAt, DateTimeOffset CachedUntil);
    }
}

public sealed partial record LorrirexAuthSession
{
    [JsonIgnore]
    public bool IsRevoked => RevokedAt is not null;
}

/// <summary>Tokens are stored and looked up as the Base64 form of their SHA-256 hash.</summary>
public static class LorrirexTokenHash
{
    public static string Compute(string token) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}

/// <summary>Deny-list of passwords that are too common to accept, compared without case.</summary>
public static class CommonPasswords
{
    private static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "password1", "password123", "passw0rd", "12345678", "123456789", "1234567890",
        "87654321", "11111111", "00000000", "qwertyuiop", "qwerty123", "1q2w3e4r", "1qaz2wsx",
        "abc12345", "abcd1234", "iloveyou", "sunshine", "princess", "football", "baseball",
        "welcome1", "letmein1", "trustno1", "superman", "starwars", "whatever", "changeme",
    };

    public static bool IsCommon(string password) => Known.Contains(password);
}

/// <summary>Instruments of the "Lorrirex" meter, the one PrometheusMetricsExporter listens to by default.</summary>
public static class LorrirexMetrics
{
    public static readonly Meter Meter = new("Lorrirex");

    /// <summary>Successful sign-ins, tagged with <c>method</c> ("password" or "sso").</summary>
    public static readonly Counter<long> AuthLogins = Meter.CreateCounter<long>("lorrirex_auth_logins_total");

    public static readonly Counter<long> AuthRefreshes = Meter.CreateCounter<long>("lorrirex_auth_refreshes_total");
}
