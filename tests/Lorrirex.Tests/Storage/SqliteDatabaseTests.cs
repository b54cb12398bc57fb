using Lorrirex.Storage.Sqlite;
using Microsoft.Data.Sqlite;

namespace Lorrirex.Tests.Storage;

public sealed class SqliteDatabaseTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("lorrirex-db-").FullName;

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
        Assert.Equal(11L, await ScalarAsync(connection, "SELECT MAX(version) FROM schema_version;"));
        Assert.Equal(11L, await ScalarAsync(connection, "SELECT COUNT(*) FROM schema_version;"));
        Assert.Equal(1L, await ScalarAsync(connection, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'idx_audit_events_action';"));
    }

    [Fact]
    public async Task SecondClaimantIsRefused()
    {
        var first = new SqliteLorrirexDatabase(ConnectionString);
        var second = new SqliteLorrirexDatabase(ConnectionString);

        await first.ClaimAsync(TimeSpan.Zero);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => second.ClaimAsync(TimeSpan.Zero).AsTask());
        Assert.StartsWith("Another Lorrirex server is using the database", refused.Message);
    }

    private static async Task<object?> ScalarAsync(SqliteConnection connection, string sql)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return await command.ExecuteScalarAsync();
    }
}
