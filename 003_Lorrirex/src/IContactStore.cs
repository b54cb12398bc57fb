namespace Lorrirex;

/// <summary>
/// Contacts are directed edges keyed by (userId, contactUserId); each direction has its own state.
/// </summary>
public interface IContactStore
{
    ValueTask<LorrirexContact?> GetAsync(string userId, string contactUserId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The maxCount argument caps the result; a user with no contacts gets an empty list.
    /// </summary>
    ValueTask<IReadOnlyList<LorrirexContact>> ListAsync(string userId, int maxCount,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts only the edges owned by userId that are in the given state.
    /// </summary>
    ValueTask<int> CountAsync(string userId, LorrirexContactState state,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets both directed edges of the relation in one operation: the
    /// (<paramref name="userId"/>, <paramref name="otherUserId"/>) edge gets
    /// <paramref name="state"/> and the reverse edge gets
    /// <paramref name="reverseState"/>. A null state removes that edge.
    /// </summary>
    ValueTask SetPairAsync(string userId, string otherUserId,
        LorrirexContactState? state, LorrirexContactState? reverseState, DateTimeOffset at,
        CancellationToken cancellationToken = default);
}
