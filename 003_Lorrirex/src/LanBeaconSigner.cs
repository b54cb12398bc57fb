namespace Lorrirex;

/// <summary>
/// Produces the <see cref="LanBeacon.Signature"/> for an outbound beacon.
/// </summary>
public interface ILanBeaconSigner
{
    /// <summary>Base64 signature over the beacon's signing bytes.</summary>
    string Sign(byte[] canonical);
}

/// <summary>
/// Signs beacons with a <see cref="LorrirexSigningKey"/>.
/// </summary>
public sealed class SigningKeyLanBeaconSigner(LorrirexSigningKey signingKey) : ILanBeaconSigner
{
    /// <summary>
    /// The key must be non-null; signatures are returned Base64-encoded.
    /// </summary>
    private readonly LorrirexSigningKey _signingKey = signingKey ?? throw new ArgumentNullException(nameof(signingKey));

    /// <inheritdoc />
    public string Sign(byte[] canonical) => Convert.ToBase64String(_signingKey.Sign(canonical));
}
