using Lorrirex;

namespace Lorrirex;

/// <summary>
/// Durable storage for call sessions.
/// </summary>
public interface ICallStore
{
    /// <summary>
    /// Writes the whole session; the same id saved again replaces the earlier state.
    /// </summary>
    ValueTask SaveAsync(CallSession session, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null for an unknown session id.
    /// </summary>
    ValueTask<CallSession?> GetAsync(string sessionId,
        CancellationToken cancellationToken = default);
}
