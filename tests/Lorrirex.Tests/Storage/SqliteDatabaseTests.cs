/*
 * Tests SqliteLorrirexDatabase on a file in a per-test temporary directory. It checks that
 * migration reaches version 11 and that a second run changes nothing. It checks that a file made
 * before versioning, holding only a messages table, is migrated and gets its file bindings filled
 * in. It also checks that a second database object cannot claim a file that another object has
 * already claimed. ScalarAsync runs one query on an open connection so the tests can inspect the
 * raw schema.
 */
using Lorrirex.Storage.Sqlite;
using Microsoft.Data.Sqlite;

namespace Lorrirex.Tests.Storage;

public sealed class SqliteDatabaseTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("lorrirex-db-").FullName;

    /// <summary>
    /// Pooling is off so that no connection stays open on the file when Dispose deletes the
    /// directory.
    /// </summary>
    private string ConnectionString => $"Data Source={Path.Combine(_directory, "lorrirex.db")};Pooling=False";

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task NewDatabaseMigratesToTheLatestVersion()
    {
        var database = new SqliteLorrirexDatabase(ConnectionString);

        await database.MigrateAsync();
        // A second start finds every step applied and changes nothing.
        await database.MigrateAsync();

        await using var connection = database.CreateConnection();
        await connection.OpenAsync();
        // A row count equal to the highest version, both 11, shows that the second run added no
        // rows.
        Assert.Equal(11L, await ScalarAsync(connection, "SELECT MAX(version) FROM schema_version;"));
        Assert.Equal(11L, await ScalarAsync(connection, "SELECT COUNT(*) FROM schema_version;"));
        // The index appears in sqlite_master only once the migration that makes it has run.
        Assert.Equal(1L, await ScalarAsync(connection, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'idx_audit_events_action';"));
    }

    [Fact]
    public async Task AnUnversionedFileIsMigratedAndItsReadableFileMessagesBackfilled()
    {
        // Builds the older layout by hand: a messages table with no schema_version table, holding
        // two file messages.
        await using (var connection = new SqliteConnection(ConnectionString))
        {
            await connection.OpenAsync();
            // The payload is base64 of a file descriptor's JSON; the SQL splices it into each
            // envelope's JSON with || and the $payload parameter.
            var payload = Convert.ToBase64String("{\"fileId\":\"f1\",\"fileName\":\"a.txt\",\"contentType\":\"text/plain\",\"size\":3}"u8);
            await using var command = connection.CreateCommand();
            // The two rows differ in the shape of the sender, an object for m1 and a bare string
            // for m2.
            command.CommandText = """
                CREATE TABLE messages (sequence INTEGER PRIMARY KEY AUTOINCREMENT, message_id TEXT UNIQUE NOT NULL,
                    conversation_id TEXT NOT NULL, direction INTEGER NOT NULL, status INTEGER NOT NULL, priority INTEGER NOT NULL,
                    created_at TEXT NOT NULL, stored_at TEXT NOT NULL, last_updated_at TEXT NOT NULL, envelope_json TEXT NOT NULL);
                INSERT INTO messages (message_id, conversation_id, direction, status, priority, created_at, stored_at, last_updated_at, envelope_json)
                VALUES ('m1', 'c1', 0, 0, 0, '1', '1', '1', '{"payloadType":"application/vnd.lorrirex.file+json","sender":{"id":"alice"},"payload":"' || $payload || '"}'),
                       ('m2', 'c1', 0, 0, 0, '2', '2', '2', '{"payloadType":"application/vnd.lorrirex.file+json","sender":"bob","payload":"' || $payload || '"}');
                """;
            command.Parameters.AddWithValue("$payload", payload);
            await command.ExecuteNonQueryAsync();
        }

        var database = new SqliteLorrirexDatabase(ConnectionString);
        await database.MigrateAsync();

        await using var migrated = database.CreateConnection();
        await migrated.OpenAsync();
        Assert.Equal(11L, await ScalarAsync(migrated, "SELECT MAX(version) FROM schema_version;"));
        // group_concat over one row gives plain "c1", while two rows would give "c1,c1", so
        // exactly one binding is expected.
        Assert.Equal("c1", await ScalarAsync(migrated, "SELECT group_concat(conversation_id) FROM file_conversation_bindings;"));
    }

    [Fact]
    public async Task SecondClaimantIsRefused()
    {
        var first = new SqliteLorrirexDatabase(ConnectionString);
        var second = new SqliteLorrirexDatabase(ConnectionString);

        await first.ClaimAsync(TimeSpan.Zero);

        // The second object on the same file is refused; AsTask turns the returned ValueTask into
        // the Task that ThrowsAsync takes.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => second.ClaimAsync(TimeSpan.Zero).AsTask());
        Assert.StartsWith("Another Lorrirex server is using the database", refused.Message);
    }

    /// <summary>
    /// Returns the first column of the first row, boxed, which the tests compare with long values
    /// or strings.
    /// </summary>
    private static async Task<object?> ScalarAsync(SqliteConnection connection, string sql)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return await command.ExecuteScalarAsync();
    }
}
