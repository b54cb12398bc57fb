namespace Lorrirex;

/// <summary>
/// Decides whether a received LAN beacon's signature is trustworthy.
/// </summary>
public interface ILanBeaconVerifier
{
    /// <summary>
    /// Gets the beacon and its canonical bytes separately, so the verifier checks exactly the bytes
    /// that were signed.
    /// </summary>
    ValueTask<bool> VerifyAsync(LanBeacon beacon, byte[] canonical,
        CancellationToken cancellationToken = default);
}
