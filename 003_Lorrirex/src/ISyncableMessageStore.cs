namespace Lorrirex;

/// <summary>
/// Message store that tracks which messages still need to be synced to the
/// server.
/// </summary>
public interface ISyncableMessageStore : IMessageStore
{
    /// <summary>
    /// Set the flag to false once the server has accepted the message, or it will be offered again.
    /// </summary>
    ValueTask SetNeedsServerSyncAsync(string messageId, bool needsServerSync, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns at most maxCount messages that are still flagged.
    /// </summary>
    ValueTask<IReadOnlyList<StoredMessage>> GetNeedingServerSyncAsync(int maxCount, CancellationToken cancellationToken = default);
}
