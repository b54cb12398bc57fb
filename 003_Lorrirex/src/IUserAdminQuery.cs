namespace Lorrirex;

/// <summary>
/// Narrow account-list query for the admin surface.
/// </summary>
public interface IUserAdminQuery
{
    /// <summary>
    /// Returns a page of accounts matching <paramref name="query"/>.
    /// </summary>
    ValueTask<UserAdminPage> QueryUsersAsync(UserAdminQuery query,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the number of accounts matching the filter.
    /// </summary>
    ValueTask<int> CountUsersAsync(UserCountFilter filter,
        CancellationToken cancellationToken = default);
}
