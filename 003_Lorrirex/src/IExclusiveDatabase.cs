namespace Lorrirex;

/// <summary>
/// A database that can be claimed for exclusive use, waiting up to the given
/// time for the claim.
/// </summary>
public interface IExclusiveDatabase
{
    /// <summary>
    /// The wait bounds how long the claim is attempted; cancellation ends the attempt early.
    /// </summary>
    ValueTask ClaimAsync(TimeSpan wait, CancellationToken cancellationToken = default);
}
