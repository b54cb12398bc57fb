namespace Lorrirex;

/// <summary>
/// Lookup of users' current device lists and account records.
/// </summary>
public interface IUserDeviceDirectory
{
    /// <summary>
    /// Returns the devices of the requested users.
    /// </summary>
    ValueTask<IReadOnlyList<LorrirexDevice>> GetDevicesForUsersAsync(IReadOnlyCollection<string> userIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns account records for the requested users that exist.
    /// </summary>
    ValueTask<IReadOnlyList<LorrirexUser>> GetUsersAsync(IReadOnlyCollection<string> userIds,
        CancellationToken cancellationToken = default);
}
