namespace Lorrirex;

using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

/// <summary>
/// Verifies the end-to-end ECDSA signature on an incoming <see cref="MessageEnvelope"/> against its
/// sender's public signing key(s).
/// </summary>
/// <remarks>
/// The signed bytes are built by <see cref="EnvelopeCanonicalizer.BuildForVerification"/>, which dispatches
/// on the envelope's own <c>lorrirex.signature.alg</c> header: a v2 signature is checked against the v2 byte
/// string and a v1 (or headerless) one against v1.
/// </remarks>
public sealed class EnvelopeSignatureVerifier
{
    private readonly IPublicKeyResolver _keyResolver;
    private readonly ILogger? _logger;

    /// <param name="keyResolver">Supplies the sender's trusted <b>public</b> signing key(s).</param>
    /// <param name="logger">Optional diagnostic logging.</param>
    public EnvelopeSignatureVerifier(IPublicKeyResolver keyResolver, ILogger? logger = null)
    {
        _keyResolver = keyResolver ?? throw new ArgumentNullException(nameof(keyResolver));
        _logger = logger;
    }

    /// <summary>
    /// Verifies <paramref name="envelope"/>'s signature against the key(s) resolved for its sender. When several
    /// keys are resolved for that one identity the signature is accepted if <b>any</b> of them verifies.
    /// <paramref name="deviceIdOverride"/>, when given, takes precedence over the envelope's sender device id header.
    /// </summary>
    public async ValueTask<SignatureVerdict> VerifyAsync(
        MessageEnvelope envelope,
        string? deviceIdOverride = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrEmpty(envelope.Signature))
        {
            // Unsigned is a separate verdict from Invalid, so it is left to the caller whether
            // unsigned messages are accepted.
            return SignatureVerdict.Unsigned;
        }

        string? deviceId = deviceIdOverride;
        if (string.IsNullOrEmpty(deviceId))
        {
            // The header lookup is only a fallback; a non-empty override means the header is never
            // read.
            _ = envelope.Headers.TryGetValue(LorrirexHeaders.SenderDeviceId, out deviceId);
        }

        try
        {
            byte[] canonical = EnvelopeCanonicalizer.BuildForVerification(envelope);
            // Bad base64 in the signature throws FormatException, which is reported as Invalid
            // below.
            byte[] signature = Convert.FromBase64String(envelope.Signature);

            SignatureVerdict verdict = Check(await _keyResolver
                .ResolvePublicKeysAsync(envelope.Sender, deviceId, cancellationToken).ConfigureAwait(false),
                canonical, signature);

            // A miss may simply mean the cached copy is stale. Re-acquire once and recheck before rejecting.
            if (verdict is not SignatureVerdict.Valid
                && _keyResolver is CachingPublicKeyResolver caching)
            {
                verdict = Check(await caching
                    .ResolveFreshPublicKeysAsync(envelope.Sender, deviceId, cancellationToken).ConfigureAwait(false),
                    canonical, signature);
            }

            // Only Invalid is logged; UnknownKey is returned without a log entry.
            if (verdict == SignatureVerdict.Invalid)
            {
                _logger?.LogWarning(
                    "Signature verification failed for message {MessageId} from {Sender}.",
                    envelope.MessageId,
                    envelope.Sender.Key);
            }

            return verdict;
        }
        catch (FormatException)
        {
            return SignatureVerdict.Invalid;
        }
        catch (Exception exception)
        {
            // Every other failure, resolver errors included, is turned into Invalid so a message
            // is never accepted because of an exception; cancellation is also reported as Invalid
            // rather than rethrown.
            _logger?.LogWarning(
                exception,
                "Signature verification threw for message {MessageId} from {Sender}.",
                envelope.MessageId,
                envelope.Sender.Key);
            return SignatureVerdict.Invalid;
        }
    }

    // Any matching key proves the identity signed it; no keys is an unknown key, keys none of which match is invalid.
    private static SignatureVerdict Check(
        IReadOnlyList<string> keys,
        byte[] canonical,
        byte[] signature)
    {
        // An empty key list gives UnknownKey, not Invalid, so a missing key can be told apart from
        // a signature that fails.
        if (keys.Count is 0)
        {
            return SignatureVerdict.UnknownKey;
        }

        foreach (string key in keys)
        {
            if (LorrirexSigningKey.Verify(key, canonical, signature))
            {
                return SignatureVerdict.Valid;
            }
        }

        return SignatureVerdict.Invalid;
    }
}

/// <summary>
/// Raised when a message's signature is rejected.
/// </summary>
public sealed class LorrirexSignatureException : InvalidOperationException
{
    public LorrirexSignatureException(SignatureVerdict verdict, string? messageId)
        : base($"Message signature rejected ({verdict}).")
    {
        Verdict = verdict;
        MessageId = messageId;
    }

    public SignatureVerdict Verdict { get; }
    public string? MessageId { get; }
}
