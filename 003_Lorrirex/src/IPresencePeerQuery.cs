namespace Lorrirex;

/// <summary>
/// Presence fan-out lookup: the members of the user's conversations.
/// </summary>
public interface IPresencePeerQuery
{
    /// <summary>
    /// The maxMembers argument bounds the fan-out when a user is in very large conversations.
    /// </summary>
    ValueTask<IReadOnlyList<string>> ListPresencePeersAsync(EndpointAddress user,
        int maxMembers, CancellationToken cancellationToken = default);
}
