namespace Lorrirex;

/// <summary>
/// The administrative view over a population of users: search and filter over
/// the full set rather than over whatever happens to be on one page.
///
/// Search is prefix search over the two name keys. The user name is matched
/// as the identity folds it, so "josé" finds a contact saved as "Jose", and the
/// sort prefix finds him under "j" whatever accent he carries.
///
/// Everything here is pure over data the directory already holds.
/// </summary>
public sealed record UserAdminQuery(
    string? Search = null,
    UserStatus? Status = null,
    LorrirexRole? Role = null,
    UserAdminSort Sort = UserAdminSort.Name,
    bool Descending = false,
    int Page = 1,
    int PageSize = 50);

/// <summary>One page of the filtered, sorted accounts, and the filtered total.</summary>
public sealed record UserAdminPage(IReadOnlyList<LorrirexUser> Users, int Total);

/// <summary>
/// The dashboard counts, named rather than a bare tuple so the host hands the
/// pure roll-up exactly what it means: states, roles, whom the total counts,
/// and how far back the "new" window reaches.
/// </summary>
public sealed record UserCountFilter(
    UserStatus? Status = null,
    LorrirexRole? Role = null,
    System.DateTimeOffset? CreatedSince = null,
    bool ExcludeDeleted = false);

public static class LorrirexUserAdmin
{
    /// <summary>
    /// The accounts matching <paramref name="query"/>, sorted and paged. The
    /// filtered total is computed before the page is cut, so the caller can
    /// say how many there are.
    /// </summary>
    /// <param name="users">The whole population to search over.</param>
    /// <param name="query">The page request, search text, filters and sort.</param>
    /// <returns>One page of the matching accounts and the matching total.</returns>
    public static UserAdminPage Query(IEnumerable<LorrirexUser> users, UserAdminQuery query)
    {
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(query);

        // Both prefixes come from the same trimmed text, so a blank or whitespace-only search
        // turns filtering by name off entirely.
        var sortPrefix = string.IsNullOrWhiteSpace(query.Search)
            ? null
            : LorrirexNameKeys.Sort(query.Search.Trim());
        var namePrefix = string.IsNullOrWhiteSpace(query.Search)
            ? null
            : LorrirexNameKeys.Identity(query.Search.Trim());

        // The filtered set is materialised once, so its length is the total and the sort does not
        // enumerate the source again.
        var matching = users
            .Where(user => !query.Status.HasValue || user.Status == query.Status.Value)
            .Where(user => !query.Role.HasValue || user.Role == query.Role.Value)
            .Where(user => sortPrefix is null
                || (LorrirexNameKeys.Sort(user.DisplayName) ?? string.Empty).StartsWith(sortPrefix, StringComparison.Ordinal)
                || (LorrirexNameKeys.Identity(user.UserName)?.StartsWith(namePrefix, StringComparison.Ordinal) ?? false))
            .ToArray();

        // Created order has no documented unique tie-break of its own beyond the id, so two
        // accounts created at the same instant still keep one fixed order across pages.
        IEnumerable<LorrirexUser> ordered = query.Sort == UserAdminSort.Created
            ? matching.OrderBy(user => user.CreatedAt)
                .ThenBy(user => user.Id, StringComparer.Ordinal)
            : matching.OrderBy(user => LorrirexNameKeys.Sort(user.DisplayName) ?? string.Empty,
                    StringComparer.Ordinal)
                // The id is unique: the tie-break that keeps the order stable
                // from one page to the next.
                .ThenBy(user => user.Id, StringComparer.Ordinal);
        // Reversing the whole ordering also reverses the id tie-break, so descending pages stay as
        // stable as ascending ones.
        if (query.Descending)
            ordered = ordered.Reverse();

        // A page size below one is raised to one, and a page below one is treated as the first:
        // with page 3 and size 50, the first 100 matches are skipped.
        var pageSize = Math.Max(1, query.PageSize);
        var page = ordered
            .Skip((Math.Max(1, query.Page) - 1) * pageSize)
            .Take(pageSize)
            .ToArray();

        // The total counts every match, not the page, so a page past the end comes back empty with
        // the full total.
        return new UserAdminPage(page, matching.Length);
    }

    /// <summary>
    /// How many users match a count filter: the whole population is counted for
    /// a dashboard card, however many sit past one list page.
    /// </summary>
    /// <param name="users">The population to count.</param>
    /// <param name="filter">The state, role, recency and deletion filter.</param>
    public static int Count(IEnumerable<LorrirexUser> users, UserCountFilter filter)
    {
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(filter);

        // The status filter and ExcludeDeleted combine: asking for Deleted with ExcludeDeleted set
        // always counts zero.
        return users.Count(user =>
            (!filter.Status.HasValue || user.Status == filter.Status.Value)
            && (!filter.ExcludeDeleted || user.Status != UserStatus.Deleted)
            && (!filter.Role.HasValue || user.Role == filter.Role.Value)
            && (!filter.CreatedSince.HasValue || user.CreatedAt >= filter.CreatedSince.Value));
    }
}

/// <summary>
/// A position in the stable directory ordering: the sort key, then the id that
/// breaks ties.
/// </summary>
public sealed record UserDirectoryCursor(string SortKey, string UserId);

/// <summary>One page of the directory, and the cursor for the next one.</summary>
/// <param name="Next">Null when this page reaches the end.</param>
public sealed record UserDirectoryPage(IReadOnlyList<LorrirexUser> Users, UserDirectoryCursor? Next);
