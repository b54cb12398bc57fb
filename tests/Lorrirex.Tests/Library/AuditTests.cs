/*
 * Checks the in-memory audit log's query. Events get ids 1, 2, 3… in append order, results come
 * newest first, filters combine, and paging continues from a cursor taken from the last item
 * returned.
 */
namespace Lorrirex.Tests.Library;

public sealed class AuditTests
{
    [Fact]
    public async Task QueryFiltersAndPagesNewestFirst()
    {
        var log = new InMemoryAuditLog();
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        for (var minute = 0; minute < 5; minute++)
        {
            await log.AppendAsync(new AuditEvent(start.AddMinutes(minute), AuditActionFor(minute), "alice", "alice", null, "127.0.0.1"));
        }

        await log.AppendAsync(new AuditEvent(start.AddMinutes(5), "login-failed", "bob", "bob", null, null));

        // Alice's failed logins are at minutes 0, 2 and 4, so they have ids 1, 3 and 5; bob's id 6
        // is excluded by actor. Limit 2 yields 5 and 3, and NextCursor is 3. The page before id 3
        // holds only id 1 and has no further cursor.
        var first = await log.QueryAsync(new AuditQuery { Action = "login-failed", ActorUserId = "alice", Limit = 2 });
        var second = await log.QueryAsync(new AuditQuery { Action = "login-failed", ActorUserId = "alice", Limit = 2, BeforeId = first.NextCursor });

        Assert.Equal([5L, 3L], first.Items.Select(record => record.Id));
        Assert.Equal(3L, first.NextCursor);
        Assert.Equal(1L, Assert.Single(second.Items).Id);
        Assert.Null(second.NextCursor);

        // From is inclusive and To exclusive here: minutes 1 to 3 keep ids 2 and 3 but not id 4,
        // which was logged at minute 3.
        var window = await log.QueryAsync(new AuditQuery { From = start.AddMinutes(1), To = start.AddMinutes(3) });
        Assert.Equal([3L, 2L], window.Items.Select(record => record.Id));
        Assert.Equal("bob", Assert.Single((await log.QueryAsync(new AuditQuery { Target = "bob" })).Items).Event.Target);
    }

    private static string AuditActionFor(int minute) => minute % 2 == 0 ? "login-failed" : "login-succeeded";
}
