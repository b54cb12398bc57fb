namespace Lorrirex;

/// <summary>
/// Verifies a <see cref="LanBeacon"/>'s signature.
/// </summary>
public interface ILanBeaconVerifier
{
    /// <summary>
    /// True when the beacon carries a signature valid against
    /// <paramref name="canonical"/> under a key trusted for the beacon's
    /// claimed account and device.
    /// </summary>
    ValueTask<bool> VerifyAsync(LanBeacon beacon, byte[] canonical, CancellationToken cancellationToken = default);
}

/// <summary>
/// Accepts a beacon when its signature verifies under one of the public keys
/// the <see cref="IPublicKeyResolver"/> returns for the beacon's claimed
/// account (<c>beacon.UserId</c>) and device (<c>beacon.DeviceId</c>).
/// </summary>
public sealed class PublicKeyLanBeaconVerifier(IPublicKeyResolver keyResolver) : ILanBeaconVerifier
{
    /// <summary>
    /// Key lookup is keyed on the beacon's own claimed user and device ids.
    /// </summary>
    private readonly IPublicKeyResolver _keyResolver = keyResolver
        ?? throw new ArgumentNullException(nameof(keyResolver));

    /// <inheritdoc />
    public async ValueTask<bool> VerifyAsync(LanBeacon beacon, byte[] canonical, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(beacon);
        ArgumentNullException.ThrowIfNull(canonical);
        // A blank user id or a missing signature is rejected before any key lookup.
        if (string.IsNullOrWhiteSpace(beacon.UserId) || string.IsNullOrEmpty(beacon.Signature))
        {
            return false;
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(beacon.Signature);
        }
        catch (FormatException)
        {
            return false;
        }

        IReadOnlyList<string> candidateKeys = await _keyResolver
            .ResolvePublicKeysAsync(
                new EndpointAddress(beacon.UserId, EndpointKind.User),
                beacon.DeviceId,
                cancellationToken)
            .ConfigureAwait(false);

        // Any one candidate key verifying is enough; an empty key list rejects the beacon.
        foreach (string candidateKey in candidateKeys)
        {
            if (LorrirexSigningKey.Verify(candidateKey, canonical, signature))
            {
                return true;
            }
        }

        return false;
    }
}
