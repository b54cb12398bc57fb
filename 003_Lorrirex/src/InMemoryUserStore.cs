/*
 * Stores users and devices in process-local concurrent dictionaries and keeps a secondary index
 * from user name to user id for lookups by name. Saves keep that index in step with the user
 * table, and a touch of the last-seen time updates a user record without taking a lock. Paged
 * directory search and admin queries hand the current user set to the LorrirexUserDirectory and
 * LorrirexUserAdmin helpers. Every method completes synchronously.
 */
using System.Collections.Concurrent;

namespace Lorrirex;

/// <summary>
/// Process-local user and device store for simple demos, tests, and local examples.
/// </summary>
public sealed class InMemoryUserStore : IUserStore, IUserQueryStore, IUserAdminQuery
{
    private readonly ConcurrentDictionary<string, LorrirexUser> _users = new(StringComparer.Ordinal);
    /// <summary>
    /// User names map to ids ignoring case, so "Alice" and "alice" share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _userNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, LorrirexDevice> _devices = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public ValueTask SaveUserAsync(LorrirexUser user, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        ValidateId(user.Id, nameof(user.Id));
        // Display names must be non-blank because ListUsersAsync sorts by them.
        ValidateId(user.DisplayName, nameof(user.DisplayName));
        cancellationToken.ThrowIfCancellationRequested();
        // A user name replaced by a save loses its mapping to this id.
        if (_users.TryGetValue(user.Id, out var previous) && !string.IsNullOrWhiteSpace(previous.UserName)
            && !string.Equals(previous.UserName, user.UserName, StringComparison.OrdinalIgnoreCase))
        {
            // The key/value overload removes the entry only if the old name still maps to this id.
            // A name that another user has since claimed keeps its mapping.
            _userNames.TryRemove(new KeyValuePair<string, string>(previous.UserName, user.Id));
        }

        // The stored copy gets a fresh UpdatedAt stamp, and the instance the caller passed in is
        // left unchanged.
        _users[user.Id] = user with { UpdatedAt = DateTimeOffset.UtcNow };
        // If another user already holds this name, ignoring case, the mapping moves to this id.
        // Lookups by that name then return this user.
        if (!string.IsNullOrWhiteSpace(user.UserName))
        {
            // Only a blank name skips the mapping.
            _userNames[user.UserName] = user.Id;
        }

        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask<LorrirexUser?> GetUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        ValidateId(userId, nameof(userId));
        cancellationToken.ThrowIfCancellationRequested();
        _users.TryGetValue(userId, out LorrirexUser? user);
        return ValueTask.FromResult(user);
    }

    /// <inheritdoc />
    public ValueTask<LorrirexUser?> GetUserByUserNameAsync(string userName, CancellationToken cancellationToken = default)
    {
        ValidateId(userName, nameof(userName));
        cancellationToken.ThrowIfCancellationRequested();
        if (!_userNames.TryGetValue(userName, out string? userId))
        {
            return ValueTask.FromResult<LorrirexUser?>(null);
        }

        // The mapping can name an id that has no stored user, and in that case the result is null.
        _users.TryGetValue(userId, out LorrirexUser? user);
        return ValueTask.FromResult(user);
    }

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<LorrirexUser>> ListUsersAsync(
        int maxCount,
        CancellationToken cancellationToken = default)
    {
        if (maxCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCount), "Max count must be greater than zero.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Sorting ignores case. For example, with three users and maxCount 2, the first two by
        // display name are returned. Users with equal names have no fixed relative order.
        return ValueTask.FromResult<IReadOnlyList<LorrirexUser>>(_users.Values
            .OrderBy(user => user.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Take(maxCount)
            .ToArray());
    }

    /// <inheritdoc />
    public ValueTask<UserDirectoryPage> SearchDirectoryAsync(
        string? query,
        UserDirectoryCursor? after,
        int limit,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Filtering, paging and any checks on the query, cursor or limit are left to the helper.
        // This store only supplies its current users.
        return ValueTask.FromResult(LorrirexUserDirectory.Page(_users.Values, query, after, limit));
    }

    /// <inheritdoc />
    public ValueTask<UserAdminPage> QueryUsersAsync(
        UserAdminQuery query,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(LorrirexUserAdmin.Query(_users.Values, query));
    }

    /// <inheritdoc />
    public ValueTask<int> CountUsersAsync(
        UserCountFilter filter,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(LorrirexUserAdmin.Count(_users.Values, filter));
    }

    /// <inheritdoc />
    public ValueTask SaveDeviceAsync(LorrirexDevice device, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        ValidateId(device.Id, nameof(device.Id));
        ValidateId(device.UserId, nameof(device.UserId));
        cancellationToken.ThrowIfCancellationRequested();
        // This is an upsert by device id, and it does not check that UserId names a stored user.
        _devices[device.Id] = device;
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask<LorrirexDevice?> GetDeviceAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        ValidateId(deviceId, nameof(deviceId));
        cancellationToken.ThrowIfCancellationRequested();
        _devices.TryGetValue(deviceId, out LorrirexDevice? device);
        return ValueTask.FromResult(device);
    }

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<LorrirexDevice>> GetDevicesForUserAsync(
        string userId,
        CancellationToken cancellationToken = default)
    {
        ValidateId(userId, nameof(userId));
        cancellationToken.ThrowIfCancellationRequested();
        // Matching on user id is exact. Ordering by Id breaks display-name ties, so the list order
        // is repeatable.
        return ValueTask.FromResult<IReadOnlyList<LorrirexDevice>>(_devices.Values
            .Where(device => string.Equals(device.UserId, userId, StringComparison.Ordinal))
            .OrderBy(device => device.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(device => device.Id, StringComparer.Ordinal)
            .ToArray());
    }

    /// <inheritdoc />
    public ValueTask TouchLastSeenAsync(
        string userId,
        DateTimeOffset at,
        CancellationToken cancellationToken = default)
    {
        ValidateId(userId, nameof(userId));
        cancellationToken.ThrowIfCancellationRequested();
        if (_users.TryGetValue(userId, out LorrirexUser? user))
        {
            // TryUpdate writes only if the stored value still equals the one read. If a concurrent
            // save replaced the user, the touch is dropped instead of overwriting the newer
            // record. An unknown id is ignored, and UpdatedAt is not changed.
            _users.TryUpdate(userId, user with { LastSeenAt = at }, user);
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Null, empty and whitespace-only values all throw an ArgumentException that names the
    /// offending parameter.
    /// </summary>
    private static void ValidateId(string? value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is required.", parameterName);
        }
    }
}
