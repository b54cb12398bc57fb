namespace Lorrirex.Client.Services;

/// <summary>Outcome of an update check.</summary>
public sealed record UpdateStatus(
    bool UpdateAvailable,
    string? CurrentVersion,
    string? AvailableVersion,
    bool Blocked,
    string? Message)
{
    /// <summary>No update is available and nothing is blocked.</summary>
    public static UpdateStatus UpToDate(string current) => new(false, current, null, false, null);
}
