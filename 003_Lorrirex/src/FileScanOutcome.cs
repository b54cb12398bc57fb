namespace Lorrirex;

/// <summary>
/// Distinguishes infected, clean and <em>unavailable</em> scan outcomes.
/// Unavailable <em>never</em> fails open: the bytes
/// are deleted and the client is told the upload is refused, never that the file
/// is clean.
/// </summary>
public enum FileScanOutcome
{
    Clean,
    Infected,
    /// <summary>
    /// When outcomes are translated, this must map to a refused upload and never to Clean.
    /// </summary>
    Unavailable
}

/// <summary>What a scan found; <see cref="Detail"/> names the threat or why the scanner was unavailable.</summary>
public sealed record FileScanResult(FileScanOutcome Outcome, string? Detail = null);
