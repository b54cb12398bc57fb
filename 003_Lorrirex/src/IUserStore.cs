/*
 * Declares persistence for user accounts and their devices: save users and look them up by id or
 * user name, list users, save devices and look them up by device id or owner.
 */
namespace Lorrirex;

public interface IUserStore
{
    ValueTask SaveUserAsync(LorrirexUser user, CancellationToken cancellationToken = default);
    ValueTask<LorrirexUser?> GetUserAsync(string userId, CancellationToken cancellationToken = default);
    ValueTask<LorrirexUser?> GetUserByUserNameAsync(string userName, CancellationToken cancellationToken = default);
    ValueTask<IReadOnlyList<LorrirexUser>> ListUsersAsync(int maxCount, CancellationToken cancellationToken = default);
    ValueTask SaveDeviceAsync(LorrirexDevice device, CancellationToken cancellationToken = default);
    ValueTask<LorrirexDevice?> GetDeviceAsync(string deviceId, CancellationToken cancellationToken = default);
    ValueTask<IReadOnlyList<LorrirexDevice>> GetDevicesForUserAsync(string userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller supplies the last-seen timestamp, so the recorded time is whatever the caller
    /// passes.
    /// </summary>
    ValueTask TouchLastSeenAsync(string userId, DateTimeOffset at,
        CancellationToken cancellationToken = default);
}
