namespace Lorrirex;

/// <summary>
/// Token storage that can remove expired tokens; returns the count removed.
/// </summary>
public interface IExpiringTokenStore
{
    /// <summary>
    /// Tokens are judged against the caller's now, which keeps expiry testable.
    /// </summary>
    ValueTask<int> DeleteExpiredAsync(DateTimeOffset now, CancellationToken cancellationToken = default);
}
