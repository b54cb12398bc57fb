/*
 * Saves four users into a migrated SQLite file, then checks lookup by user name and id, paged
 * directory search, and the admin query and count calls. Creation times are one day apart from
 * start, so sorts and date filters have known answers. Dave is suspended and Alice is the only
 * admin.
 */
using Lorrirex.Storage.Sqlite;

namespace Lorrirex.Tests.Storage;

public sealed class SqliteUserStoreTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("lorrirex-users-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task SavesFindsPagesTheDirectoryAndAnswersTheAdminQuery()
    {
        var database = new SqliteLorrirexDatabase($"Data Source={Path.Combine(_directory, "lorrirex.db")};Pooling=False");
        await database.MigrateAsync();
        var store = new SqliteUserStore(database);
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var alice = LorrirexUser.Create("Alice", "alice", "alice@example.test") with { CreatedAt = start, Role = LorrirexRole.Admin };
        var bob = LorrirexUser.Create("Bob", "bob") with { CreatedAt = start.AddDays(1) };
        var carol = LorrirexUser.Create("Carol", "carol") with { CreatedAt = start.AddDays(2) };
        var dave = LorrirexUser.Create("Dave", "dave") with { CreatedAt = start.AddDays(3), Status = UserStatus.Suspended };
        // Users are saved out of order, so the ordered results below must come from the store's
        // sorting and not from insertion order.
        foreach (var user in new[] { carol, alice, dave, bob })
        {
            await store.SaveUserAsync(user);
        }

        // Looking up "ALICE" finds alice, so matching on user name ignores case.
        var found = await store.GetUserByUserNameAsync("ALICE");
        Assert.Equal(alice.Id, found!.Id);
        // All of these fields, CreatedAt included, read back as saved.
        Assert.Equal(("Alice", "alice@example.test", LorrirexRole.Admin, start), (found.DisplayName, found.Email, found.Role, found.CreatedAt));
        Assert.Equal("Bob", (await store.GetUserAsync(bob.Id))!.DisplayName);

        // The directory lists active users only, by display name, in keyset pages.
        var first = await store.SearchDirectoryAsync(null, null, 2);
        var second = await store.SearchDirectoryAsync(null, first.Next, 2);
        Assert.Equal(["Alice", "Bob"], first.Users.Select(user => user.DisplayName));
        Assert.Equal("Carol", Assert.Single(second.Users).DisplayName);
        Assert.Null(second.Next);
        // The term "bo" matches only Bob.
        Assert.Equal(bob.Id, Assert.Single((await store.SearchDirectoryAsync("bo", null, 10)).Users).Id);

        // Sorting by creation time, newest first, with a page size of 2 gives Dave then Carol.
        var newest = await store.QueryUsersAsync(new UserAdminQuery(Sort: UserAdminSort.Created, Descending: true, PageSize: 2));
        // Total counts all four users, the suspended one included, not only the page.
        Assert.Equal(4, newest.Total);
        Assert.Equal([dave.Id, carol.Id], newest.Users.Select(user => user.Id));
        var suspended = await store.QueryUsersAsync(new UserAdminQuery(Status: UserStatus.Suspended));
        Assert.Equal(dave.Id, Assert.Single(suspended.Users).Id);
        // Users created from day 2 on are Carol and Dave.
        Assert.Equal(2, await store.CountUsersAsync(new UserCountFilter(CreatedSince: start.AddDays(2))));
        Assert.Equal(1, await store.CountUsersAsync(new UserCountFilter(Role: LorrirexRole.Admin)));
    }
}
