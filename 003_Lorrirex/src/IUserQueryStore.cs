namespace Lorrirex;

/// <summary>
/// Paged account-directory search. Keyset pagination: the caller threads the
/// cursor returned with each page into the next request.
/// </summary>
public interface IUserQueryStore
{
    /// <param name="query">Search text.</param>
    /// <param name="limit">Page size.</param>
    /// <param name="after">Null starts at the first user; otherwise continues
    /// after this position.</param>
    ValueTask<UserDirectoryPage> SearchDirectoryAsync(
        string query, UserDirectoryCursor? after, int limit,
        CancellationToken cancellationToken = default);
}
