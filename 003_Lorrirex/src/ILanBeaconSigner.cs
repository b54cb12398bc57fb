namespace Lorrirex;

/// <summary>
/// Signs a LAN beacon's canonical bytes.
/// </summary>
public interface ILanBeaconSigner
{
    /// <summary>
    /// Input must be the same canonical bytes the verifier recomputes, or signatures will not
    /// match.
    /// </summary>
    string Sign(byte[] canonical);
}
