using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Lorrirex;

/// <summary>
/// Options controlling how <see cref="SigningMessageProtector"/> treats envelopes that cannot be verified.
/// </summary>
public sealed class SigningMessageProtectorOptions
{
    /// <summary>
    /// Gets a value indicating whether envelopes that carry no signature are accepted. Defaults to <see langword="false"/>.
    /// </summary>
    public bool AllowUnsigned { get; init; }

    /// <summary>
    /// Gets a value indicating whether envelopes whose signature cannot be checked against a known key are accepted.
    /// Defaults to <see langword="false"/>. Enable this to interoperate with federations whose members have not yet
    /// shared their public keys.
    /// </summary>
    public bool AllowUnknownSenders { get; init; }

    /// <summary>
    /// Gets a value indicating whether to sign the legacy v1 canonical form instead of the v2 one. Defaults to
    /// <see langword="false"/>. Enable v1 only for interoperation with federations that have not yet been upgraded.
    /// </summary>
    public bool UseLegacyCanonicalForm { get; init; }
}

/// <summary>
/// An <see cref="IPublicKeyResolver"/> that caches lookups for a bounded amount of time so the signing hot path does not hit
/// the underlying resolver on every envelope.
/// </summary>
public sealed class CachingPublicKeyResolver : IPublicKeyResolver
{
    private readonly IPublicKeyResolver _inner;
    private readonly TimeSpan _timeToLive;
    private readonly int _capacity;
    private int _count;
    private readonly ConcurrentDictionary<string, (IReadOnlyList<string> Keys, DateTimeOffset ExpiresAt)> _cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Initializes a new instance of the <see cref="CachingPublicKeyResolver"/> class.
    /// </summary>
    /// <param name="inner">The resolver to consult on a cache miss.</param>
    /// <param name="timeToLive">How long a resolution is trusted. Defaults to two minutes.</param>
    /// <param name="capacity">The number of entries after which the cache is cleared. At least 16.</param>
    public CachingPublicKeyResolver(IPublicKeyResolver inner, TimeSpan? timeToLive = null, int capacity = 200_000)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        // Resolved keys are reused for up to this long, so a device whose trust is revoked keeps
        // verifying until its entry expires.
        _timeToLive = timeToLive ?? TimeSpan.FromMinutes(2);
        // Capacities below 16 are raised to 16, which keeps a clear from happening on almost every
        // lookup.
        _capacity = Math.Max(16, capacity);
    }

    /// <inheritdoc />
    public async ValueTask<IReadOnlyList<string>> ResolvePublicKeysAsync(EndpointAddress sender, string? deviceId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sender);

        // The newline separates sender from device, and a null device id yields the same key as an
        // empty one.
        var key = KeyOf(sender, deviceId);
        // An expired entry is not removed here; it stays until a fresh lookup overwrites it or the
        // cache is cleared.
        if (_cache.TryGetValue(key, out var entry) && entry.ExpiresAt > DateTimeOffset.UtcNow)
        {
            return entry.Keys;
        }

        return await ResolveFreshPublicKeysAsync(sender, deviceId, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<IReadOnlyList<string>> ResolveFreshPublicKeysAsync(EndpointAddress sender, string? deviceId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sender);

        // The inner resolver is called before the cache is touched, so if it throws, the cache
        // entry and the count are left unchanged.
        var keys = await _inner.ResolvePublicKeysAsync(sender, deviceId, cancellationToken).ConfigureAwait(false);
        // Once the count reaches capacity the whole cache is dropped rather than evicting single
        // entries. With the default 200,000, adding the 200,000th new entry triggers a full clear
        // on the next fresh lookup.
        if (Volatile.Read(ref _count) >= _capacity)
        {
            // The clear and the counter reset are two separate steps, so concurrent callers can
            // add entries in between and the count is only approximate.
            _cache.Clear();
            Volatile.Write(ref _count, 0);
        }

        var cacheKey = KeyOf(sender, deviceId);
        var fresh = (keys, DateTimeOffset.UtcNow + _timeToLive);
        // Only a newly added key raises the count, so refreshing an existing key never moves the
        // cache toward the clear threshold.
        if (_cache.TryAdd(cacheKey, fresh))
        {
            Interlocked.Increment(ref _count);
        }
        else
        {
            // An overwrite leaves the count unchanged because the key was already counted when it
            // was first added.
            _cache[cacheKey] = fresh; // Replaces a stale entry; a fresh lookup is authoritative either way.
        }

        return keys;
    }

    private static string KeyOf(EndpointAddress sender, string? deviceId) => $"{sender.Key}\n{deviceId}";
}

/// <summary>
/// An <see cref="IPublicKeyResolver"/> backed by the server's <see cref="IUserStore"/>. When the sender names a device that
/// device's key is returned; otherwise every trusted device of the sender's user is returned.
/// </summary>
public sealed class UserStorePublicKeyResolver : IPublicKeyResolver
{
    private readonly IUserStore _userStore;

    /// <summary>
    /// Initializes a new instance of the <see cref="UserStorePublicKeyResolver"/> class.
    /// </summary>
    public UserStorePublicKeyResolver(IUserStore userStore)
    {
        _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
    }

    /// <inheritdoc />
    public async ValueTask<IReadOnlyList<string>> ResolvePublicKeysAsync(EndpointAddress sender, string? deviceId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sender);

        // A named device is resolved on its own; its key is returned only if it is trusted, has a
        // key and belongs to the sender.
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            var device = await _userStore.GetDeviceAsync(deviceId, cancellationToken).ConfigureAwait(false);
            return device is not null && device.IsTrusted && device.PublicKey is not null && OwnsDevice(sender, device)
                ? [device.PublicKey]
                : [];
        }

        // Without a device id, only user senders can fall back to the keys of all their devices.
        if (sender.Kind != EndpointKind.User)
        {
            return [];
        }

        var devices = await _userStore.GetDevicesForUserAsync(sender.Id, cancellationToken).ConfigureAwait(false);
        // Devices with a blank key are skipped, so an empty list means there is no key that could
        // verify the envelope.
        return devices.Where(device => device.IsTrusted && !string.IsNullOrWhiteSpace(device.PublicKey)).Select(device => device.PublicKey!).ToArray();
    }

    /// <summary>
    /// Any sender kind other than User or Device never owns a device, so its device lookups always
    /// resolve to no keys.
    /// </summary>
    private static bool OwnsDevice(EndpointAddress sender, LorrirexDevice device) => sender.Kind switch
    {
        EndpointKind.User => string.Equals(device.UserId, sender.Id, StringComparison.Ordinal),
        EndpointKind.Device => string.Equals(device.Id, sender.Id, StringComparison.Ordinal),
        _ => false,
    };
}

/// <summary>
/// An <see cref="IMessageProtector"/> that authenticates envelopes with signatures.
/// </summary>
/// <remarks>
/// <para>
/// Outbound envelopes are signed with the server's <see cref="LorrirexSigningKey"/> and stamped with the signing device's id and
/// the signature algorithm.
/// </para>
/// <para>
/// Inbound envelopes are checked against the public keys resolved for the sender. A valid signature is accepted; an envelope
/// with no signature, or one whose key is unknown, is accepted or rejected on <see cref="SigningMessageProtectorOptions"/>.
/// Peer verification accepts only valid signatures.
/// </para>
/// </remarks>
public sealed class SigningMessageProtector : IMessageProtector
{
    private readonly LorrirexSigningKey _signingKey;
    private readonly string _deviceId;
    private readonly EnvelopeSignatureVerifier _verifier;
    private readonly SigningMessageProtectorOptions _options;

    /// <summary>
    /// Initializes a new instance of the <see cref="SigningMessageProtector"/> class.
    /// </summary>
    /// <param name="signingKey">The server's signing key.</param>
    /// <param name="deviceId">The id of the signing server's device.</param>
    /// <param name="keyResolver">Resolves the public key(s) of a sender's device(s).</param>
    /// <param name="options">Options controlling how unverifiable envelopes are treated.</param>
    /// <param name="logger">The logger.</param>
    public SigningMessageProtector(
        LorrirexSigningKey signingKey,
        string deviceId,
        IPublicKeyResolver keyResolver,
        SigningMessageProtectorOptions? options = null,
        ILogger<SigningMessageProtector>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(signingKey);
        ArgumentNullException.ThrowIfNull(keyResolver);
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            throw new ArgumentException("Device id is required.", nameof(deviceId));
        }

        _signingKey = signingKey;
        _deviceId = deviceId;
        _verifier = new EnvelopeSignatureVerifier(keyResolver, logger);
        _options = options ?? new SigningMessageProtectorOptions();
    }

    /// <inheritdoc />
    public ValueTask<MessageEnvelope> ProtectAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        cancellationToken.ThrowIfCancellationRequested();

        // The option is read once, so the canonical form and the alg header always describe the
        // same version.
        var useLegacy = _options.UseLegacyCanonicalForm;
        var canonical = useLegacy ? EnvelopeCanonicalizer.BuildV1(envelope) : EnvelopeCanonicalizer.BuildV2(envelope);
        var signature = Convert.ToBase64String(_signingKey.Sign(canonical));

        // The headers are copied into a new ordinal dictionary so the input envelope's headers are
        // not modified.
        var headers = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in envelope.Headers)
        {
            headers[entry.Key] = entry.Value;
        }

        // These two headers are added after signing, so they are not covered by the signature over
        // the canonical form.
        headers[LorrirexHeaders.SenderDeviceId] = _deviceId;
        headers[LorrirexHeaders.SignatureAlg] = useLegacy ? EnvelopeCanonicalizer.AlgorithmV1 : EnvelopeCanonicalizer.AlgorithmV2;

        // The with expression returns a copy; the caller's envelope keeps its original signature
        // and headers.
        var protectedEnvelope = envelope with { Signature = signature, Headers = headers };
        return ValueTask.FromResult(protectedEnvelope);
    }

    /// <inheritdoc />
    public ValueTask<MessageEnvelope> UnprotectAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        cancellationToken.ThrowIfCancellationRequested();
        // Signing leaves the payload readable, so unprotecting returns the envelope as it is.
        return ValueTask.FromResult(envelope);
    }

    /// <inheritdoc />
    public async ValueTask<bool> VerifyAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        var verdict = await _verifier.VerifyAsync(envelope, null, cancellationToken).ConfigureAwait(false);
        // Any verdict other than these three is rejected whatever the options say.
        return verdict switch
        {
            SignatureVerdict.Valid => true,
            SignatureVerdict.Unsigned => _options.AllowUnsigned,
            SignatureVerdict.UnknownKey => _options.AllowUnknownSenders,
            _ => false,
        };
    }

    /// <inheritdoc />
    public async ValueTask<bool> VerifyPeerAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        var verdict = await _verifier.VerifyAsync(envelope, null, cancellationToken).ConfigureAwait(false);
        // Peer checks ignore AllowUnsigned and AllowUnknownSenders.
        return verdict == SignatureVerdict.Valid;
    }
}
