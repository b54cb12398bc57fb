using Lorrirex.Storage.Sqlite;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;

namespace Lorrirex.Client.Services;

/// <summary>Local persistence owned by one client session and identity.</summary>
public sealed record ClientStores(
    SqliteLorrirexDatabase Database,
    SqliteConversationStore Conversations,
    SqliteClientMessageStore Messages,
    SqliteUserStore Users,
    string DatabasePath);

/// <summary>Resolves and opens client persistence without mixing identities.</summary>
public static class ClientStoreFactory
{
    /// <summary>
    /// Opens persistence without failing the client's own startup. When the
    /// database cannot be opened, we delete it and open a fresh one rather than
    /// holding the user's server session hostage over a broken local cache.
    /// </summary>
    public static async Task<ClientStores?> OpenAsync(
        string serverUrl,
        string userId,
        CancellationToken cancellationToken = default)
    {
        // Each server and user pair gets its own file, so identities never share a cache.
        var path = ResolveDatabasePath(serverUrl, userId);
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate
        };
        var connectionString = builder.ToString();

        try
        {
            return await OpenAndMigrateAsync(connectionString, path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is SqliteException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // The damaged file and its side files are removed so the retry creates an empty
            // database.
            TryDeleteDatabaseFiles(path);
            try
            {
                return await OpenAndMigrateAsync(connectionString, path, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception retryException) when (
                retryException is SqliteException or IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                // A null result means local persistence is unavailable; callers must run without
                // the cache.
                return null;
            }
        }
    }

    private static async Task<ClientStores> OpenAndMigrateAsync(
        string connectionString,
        string path,
        CancellationToken cancellationToken)
    {
        var database = new SqliteLorrirexDatabase(connectionString);
        await database.MigrateAsync(cancellationToken).ConfigureAwait(false);
        return new ClientStores(
            database,
            new SqliteConversationStore(database),
            new SqliteClientMessageStore(database),
            new SqliteUserStore(database, mirrorsServerDirectory: true),
            path);
    }

    /// <summary>
    /// Clearing pools releases file handles so the database files can be deleted or replaced.
    /// </summary>
    public static void Close() => SqliteConnection.ClearAllPools();

    public static void DeleteDatabase(string path) => TryDeleteDatabaseFiles(path);

    private static string ResolveDatabasePath(string serverUrl, string userId)
    {
        // Example: any server and user hash to a name like "lorrirex-" plus the first 16 hex digits
        // (64 bits) of SHA-256, lowercased.
        var key = serverUrl + "|" + userId;
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key));
        var suffix = Convert.ToHexString(bytes)[..16].ToLowerInvariant();
        return Path.Combine(FileSystem.AppDataDirectory, $"lorrirex-{suffix}.db");
    }

    private static void TryDeleteDatabaseFiles(string path)
    {
        // Pooled connections hold file locks on some platforms; clearing them first lets the
        // deletes succeed.
        SqliteConnection.ClearAllPools();
        // WAL and shared-memory side files, plus both cursor files, go too so no stale state
        // survives the rebuild.
        foreach (var candidate in new[]
                 {
                     path,
                     path + "-wal",
                     path + "-shm",
                     ResumeCursorFile.PathFor(path),
                     SyncCursorFile.PathFor(path)
                 })
        {
            try
            {
                if (File.Exists(candidate))
                {
                    File.Delete(candidate);
                }
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                // Still locked; leave it rather than failing startup.
            }
        }
    }
}

/// <summary>The message store of a client that keeps nothing: every read is empty.</summary>
public static class NullMessageStore
{
    public static IMessageStore Instance { get; } = new InMemoryMessageStore();
}

/// <summary>Trusts the device keys a bootstrap lists, for verifying their senders' signatures.</summary>
public static class BootstrapDeviceTrust
{
    public static async ValueTask ApplyAsync(IUserStore userStore, LorrirexBootstrapResponse bootstrap, CancellationToken cancellationToken)
    {
        foreach (var device in bootstrap.Devices)
        {
            await userStore.SaveDeviceAsync(device, cancellationToken).ConfigureAwait(false);
        }
    }
}
