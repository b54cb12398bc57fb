using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Lorrirex;

/// <summary>
/// Per-(account, source) throttle for failed interactive logins.
///
/// <para><b>Scope is (account, source), never account alone.</b> An account-wide
/// lockout would let anyone who knows a login name lock that account out.
/// Bucketing by account and connection source keeps one source's failures from
/// closing the account for every other source. Users behind a shared NAT share
/// one bucket.</para>
///
/// <para><b>Memory bounds.</b> Buckets are capped globally; once the index crosses
/// 80 percent of the cap, each source may hold only a limited number of buckets.
/// When a bucket cannot be created the failure is not tracked. Idle buckets whose
/// lockout has lapsed are swept periodically.</para>
///
/// <para><b>Thread safety.</b> Each bucket is guarded by its own lock; bucket
/// insertion and removal are coordinated under a short index lock.</para>
/// </summary>
public sealed class LoginThrottle
{
    private const int SweepInterval = 256;
    private const string UnknownSource = "unknown";

    private readonly int _maxFailures;
    private readonly TimeSpan _window;
    private readonly TimeSpan _lockout;
    private readonly int _maxBuckets;
    private readonly int _maxBucketsPerSource;
    private readonly int _quotaThreshold;
    private readonly TimeProvider _timeProvider;
    private readonly ConcurrentDictionary<string, Bucket> _buckets = new(StringComparer.Ordinal);
    private readonly object _indexLock = new();
    private readonly Dictionary<string, int> _sourceCounts = new(StringComparer.Ordinal);
    private long _failuresSinceSweep;

    /// <param name="maxFailures">
    /// Failures inside the window that start the lockout; minimum 1.
    /// </param>
    /// <param name="window">
    /// Sliding window over which failures count.
    /// </param>
    /// <param name="lockout">
    /// Cooldown imposed once the window fills. Each further failure during the
    /// lockout re-arms it from that failure's instant;
    /// <see cref="RecordSuccess"/> clears the account's buckets at once.
    /// </param>
    /// <param name="timeProvider">Injectable clock; defaults to the system clock.</param>
    /// <param name="maxBuckets">
    /// Hard ceiling on tracked (account, source) buckets. At 80 percent the
    /// per-source quota applies; at the ceiling new buckets are not created.
    /// </param>
    /// <param name="maxBucketsPerSource">
    /// Per-source bucket quota once the index crosses the 80 percent pressure
    /// threshold.
    /// </param>
    public LoginThrottle(
        int maxFailures = 5,
        TimeSpan? window = null,
        TimeSpan? lockout = null,
        TimeProvider? timeProvider = null,
        int maxBuckets = 100000,
        int maxBucketsPerSource = 64)
    {
        _maxFailures = Math.Max(1, maxFailures);
        _window = window ?? TimeSpan.FromMinutes(15);
        _lockout = lockout ?? TimeSpan.FromMinutes(5);
        _timeProvider = timeProvider ?? TimeProvider.System;
        _maxBuckets = Math.Max(1, maxBuckets);
        _maxBucketsPerSource = Math.Max(1, maxBucketsPerSource);
        // Example: maxBuckets 100000 gives a quota threshold of 80000; Math.Max keeps it at least
        // 1 for tiny caps.
        _quotaThreshold = Math.Max(1, (int)(_maxBuckets * 0.8));
    }

    /// <summary>Current number of tracked (account, source) buckets.</summary>
    public int TrackedBucketCount => _buckets.Count;

    /// <summary>
    /// Normalize a remote address for connection-source bucketing.
    /// IPv6 sources collapse to their /64 network, IPv4-mapped IPv6 sources
    /// collapse to their IPv4 address, and unparseable text passes through
    /// as an opaque label.
    /// </summary>
    public static string? NormalizeSource(string? remoteAddress)
    {
        // No source supplied: no source key.
        if (string.IsNullOrWhiteSpace(remoteAddress))
        {
            return null;
        }

        string input = remoteAddress.Trim();
        if (!IPAddress.TryParse(input, out IPAddress? address))
        {
            // Unparseable text becomes its own bucket label, so arbitrary strings can each claim a
            // source slot.
            return input;
        }

        if (address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return address.ToString();
        }

        if (address.IsIPv4MappedToIPv6)
        {
            // An IPv4-mapped form and the plain IPv4 form of one host map to the same source key.
            return address.MapToIPv4().ToString();
        }

        Span<byte> bytes = stackalloc byte[16];
        if (!address.TryWriteBytes(bytes, out int written) || written != 16)
        {
            return address.ToString();
        }

        // Zeroing the low 8 bytes keeps the /64 prefix, so one host rotating addresses inside its
        // /64 stays in one bucket; e.g. 2001:db8:1:2:aa:bb:cc:dd becomes 2001:db8:1:2::/64.
        bytes[8..].Clear();
        return new IPAddress(bytes).ToString() + "/64";
    }

    /// <summary>
    /// Remaining lockout for an (account, source) pair, or <c>null</c> when
    /// that pair is not locked out.
    /// </summary>
    public TimeSpan? GetLockout(string userNameLower, string? remoteAddress)
    {
        // Without a source there is no bucket to consult.
        string? sourceKey = NormalizeSource(remoteAddress);
        // Failures without a source go under the sentinel source, but lookups without one always
        // report no lockout.
        if (sourceKey is null)
        {
            return null;
        }

        string key = Key(userNameLower, sourceKey);
        if (!_buckets.TryGetValue(key, out Bucket? bucket))
        {
            return null;
        }

        DateTimeOffset now = _timeProvider.GetUtcNow();
        // Each bucket's state is guarded by locking the bucket object; every reader and writer
        // must take the same lock.
        lock (bucket)
        {
            if (bucket.LockedUntil is { } until && until > now)
            {
                return until - now;
            }
        }

        return null;
    }

    /// <summary>Record a failed login attempt for an (account, source) pair.</summary>
    public void RecordFailure(string userNameLower, string? remoteAddress)
    {
        DateTimeOffset now = _timeProvider.GetUtcNow();
        string? normalized = NormalizeSource(remoteAddress);

        // A failure with no attributable source is still recorded under a
        // sentinel source, subject to the same quota, but never locks out.
        bool hasSource = normalized is not null;
        // The sentinel is also a legal source label, so an unparseable address reading "unknown"
        // shares this bucket; hasSource still lets it lock out.
        string sourceKey = normalized ?? UnknownSource;
        string key = Key(userNameLower, sourceKey);
        if (!_buckets.TryGetValue(key, out Bucket? bucket))
        {
            // A bucket swept away between the lookup and this lock may still be updated here,
            // losing that failure.
            bucket = TryCreateBucket(key, sourceKey);
            if (bucket is null)
            {
                // At capacity the failure is not tracked; the bucket cap bounds memory.
                MaybeSweep(now);
                return;
            }
        }

        lock (bucket)
        {
            // Timestamps older than the window are pruned before counting, so the lockout needs
            // maxFailures failures within one window.
            bucket.Failures.RemoveAll(at => now - at > _window);
            bucket.Failures.Add(now);
            bucket.LastFailureAt = now;

            // A failure landing during an active lockout re-arms it from
            // this failure's instant.
            if (hasSource && bucket.Failures.Count >= _maxFailures)
            {
                bucket.LockedUntil = now + _lockout;
            }
        }

        MaybeSweep(now);
    }

    /// <summary>Clear one account's lockout state for every source.</summary>
    public void RecordSuccess(string userNameLower)
    {
        // Prefix match on the hashed account plus space finds every source bucket for this
        // account.
        string prefix = HashAccount(userNameLower) + " ";
        // Enumerating the concurrent key collection while removing is allowed; buckets added
        // concurrently may or may not be cleared.
        foreach (string key in _buckets.Keys)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal))
            {
                RemoveBucket(key);
            }
        }
    }

    /// <summary>
    /// Operator unlock — clears lockout state for every source over an account.
    /// </summary>
    public void Unlock(string userNameLower) => RecordSuccess(userNameLower);

    private Bucket? TryCreateBucket(string key, string sourceKey)
    {
        lock (_indexLock)
        {
            // Rechecked under the index lock so two racing creators share one bucket and the
            // source count rises once.
            if (_buckets.TryGetValue(key, out Bucket? existing))
            {
                return existing;
            }

            int total = _buckets.Count;
            if (total >= _maxBuckets)
            {
                return null;
            }

            _sourceCounts.TryGetValue(sourceKey, out int count);
            // The per-source quota applies only above the threshold, so below 80 percent one
            // source may fill many buckets.
            if (total >= _quotaThreshold && count >= _maxBucketsPerSource)
            {
                return null;
            }

            Bucket created = new(sourceKey);
            _buckets[key] = created;
            _sourceCounts[sourceKey] = count + 1;
            return created;
        }
    }

    private void RemoveBucket(string key)
    {
        lock (_indexLock)
        {
            if (_buckets.TryRemove(key, out Bucket? removed))
            {
                ReleaseSource(removed.Source);
            }
        }
    }

    private void RemoveBucket(KeyValuePair<string, Bucket> pair)
    {
        lock (_indexLock)
        {
            // Removing by key and value only drops the exact bucket that was judged expired, not a
            // replacement created under the same key since.
            if (_buckets.TryRemove(pair))
            {
                ReleaseSource(pair.Value.Source);
            }
        }
    }

    private void ReleaseSource(string sourceKey)
    {
        if (!_sourceCounts.TryGetValue(sourceKey, out int count))
        {
            return;
        }

        // Entries are removed at zero so the source count map cannot grow with retired sources.
        if (count <= 1)
        {
            _sourceCounts.Remove(sourceKey);
        }
        else
        {
            _sourceCounts[sourceKey] = count - 1;
        }
    }

    private void MaybeSweep(DateTimeOffset now)
    {
        // Every failure counts toward the sweep cadence; the counter is reset
        // only at the cadence boundary.
        if (Interlocked.Increment(ref _failuresSinceSweep) < SweepInterval)
        {
            return;
        }

        // Increments racing with this reset may be lost, so the cadence is approximate; concurrent
        // sweeps are possible and harmless.
        Interlocked.Exchange(ref _failuresSinceSweep, 0);

        // Buckets idle past the window whose last lockout (if any) has lapsed
        // carry no signal: a new failure would start a fresh window anyway.
        foreach (KeyValuePair<string, Bucket> pair in _buckets)
        {
            Bucket bucket = pair.Value;
            bool expired;
            lock (bucket)
            {
                // Only buckets with no live lockout and no failure within the window are evicted,
                // so a lockout is never dropped early.
                expired = (bucket.LockedUntil is not { } until || until <= now)
                    && now - bucket.LastFailureAt > _window;
            }

            if (expired)
            {
                RemoveBucket(pair);
            }
        }
    }

    private static string Key(string userNameLower, string sourceKey)
        => HashAccount(userNameLower) + " " + sourceKey;

    private static string HashAccount(string userNameLower)
    {
        Span<byte> digest = stackalloc byte[32];
        _ = SHA256.HashData(Encoding.UTF8.GetBytes(userNameLower), digest);
        // Only the first 16 bytes of the SHA-256 digest are kept, giving a 32-character hex
        // account prefix that keeps raw names out of keys.
        return Convert.ToHexString(digest[..16]);
    }

    private sealed class Bucket(string source)
    {
        public string Source { get; } = source;

        /// <summary>Failure timestamps still inside the sliding window.</summary>
        public List<DateTimeOffset> Failures { get; } = [];

        /// <summary>Cooldown deadline; null until the window first fills.</summary>
        public DateTimeOffset? LockedUntil { get; set; }

        /// <summary>Latest failure instant, for quiet-bucket eviction.</summary>
        public DateTimeOffset LastFailureAt { get; set; }
    }
}
