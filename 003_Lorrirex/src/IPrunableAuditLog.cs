namespace Lorrirex;

/// <summary>
/// Optional retention extension for audit logs: removes entries older than
/// the cutoff and returns the count removed.
/// </summary>
public interface IPrunableAuditLog
{
    /// <summary>
    /// Audit logs that can't prune simply don't implement this interface.
    /// </summary>
    ValueTask<int> PruneAsync(DateTimeOffset olderThan, CancellationToken cancellationToken = default);
}
