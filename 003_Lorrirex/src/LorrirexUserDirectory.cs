using System.Linq;

namespace Lorrirex;

// Query/cursor logic for the user directory: active users ordered by sort key and id, paged by
// a keyset cursor.
public static class LorrirexUserDirectory
{
    public static UserDirectoryPage Page(IEnumerable<LorrirexUser> users, string? query, UserDirectoryCursor? after, int limit)
    {
        ArgumentNullException.ThrowIfNull(users);
        // A limit of zero or less is treated as 1.
        var take = Math.Max(1, limit);
        var sortPrefix = string.IsNullOrWhiteSpace(query) ? null : LorrirexNameKeys.Sort(query.Trim());
        var namePrefix = string.IsNullOrWhiteSpace(query) ? null : LorrirexNameKeys.Identity(query.Trim());
        // Fetch one extra row: its presence alone proves a further page exists, without a
        // separate count query.
        var rows = users
            .Where(user => user.Status == UserStatus.Active)
            .Select(user => (User: user, Sort: LorrirexNameKeys.Sort(user.DisplayName) ?? string.Empty))
            .Where(entry => sortPrefix is null
                || entry.Sort.StartsWith(sortPrefix, StringComparison.Ordinal)
                || LorrirexNameKeys.Identity(entry.User.UserName)?.StartsWith(namePrefix!, StringComparison.Ordinal) == true)
            .Where(entry => after is null
                || string.CompareOrdinal(entry.Sort, after.SortKey) > 0
                || (entry.Sort == after.SortKey
                    && string.CompareOrdinal(entry.User.Id, after.UserId) > 0))
            .OrderBy(entry => entry.Sort, StringComparer.Ordinal)
            .ThenBy(entry => entry.User.Id, StringComparer.Ordinal)
            .Take(take + 1)
            .ToArray();
        var page = rows.Take(take).ToArray();
        // With take 20, 21 fetched rows yield a cursor at row 20; 20 or fewer yield no cursor.
        UserDirectoryCursor? next = rows.Length > page.Length
            ? new(page[^1].Sort, page[^1].User.Id)
            : null;
        return new(page.Select(entry => entry.User).ToArray(), next);
    }
}
