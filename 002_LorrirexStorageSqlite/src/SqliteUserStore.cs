/*
 * Stores users and devices in SQLite. Each row keeps the full record as JSON, next to a few
 * extracted columns (user name, name and sort keys, status, role, creation time) that the queries
 * filter and order on. Every public method opens its own connection from the database object and
 * runs one or two parameterized commands. It then turns the JSON column back into records using
 * the database's shared serializer options. Writes are upserts keyed on id, and reads return null
 * or empty lists when nothing matches. Directory search pages by a cursor on sort key and id,
 * while admin queries page by offset and return a total count built from the same filter.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;

using Microsoft.Data.Sqlite;

namespace Lorrirex.Storage.Sqlite;

/// <summary>
/// SQLite-backed user store. The <c>user_name_key</c>/<c>display_name_key</c> columns are written on every
/// save, so directory search runs against precomputed columns instead of scanning every row's JSON.
/// </summary>
public sealed class SqliteUserStore : IUserStore, IUserDeviceDirectory, IUserQueryStore, IUserAdminQuery
{
    private const int SqliteConstraintError = 19;

    private readonly SqliteLorrirexDatabase _database;
    private readonly bool _mirrorsServerDirectory;

    public SqliteUserStore(SqliteLorrirexDatabase database, bool mirrorsServerDirectory = false)
    {
        // A null database is rejected here, so every later method can create connections without
        // checking.
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
        _mirrorsServerDirectory = mirrorsServerDirectory;
    }

    public async ValueTask SaveUserAsync(LorrirexUser user, CancellationToken cancellationToken = default)
    {
        // The with-expression stamps UpdatedAt on a copy, and that copy is what gets serialized. A
        // null user throws before any validation or database work.
        var updated = (user ?? throw new ArgumentNullException(nameof(user))) with { UpdatedAt = DateTimeOffset.UtcNow };
        // Both name checks run before serialization and before a connection opens, so an invalid
        // name throws without touching the database.
        LorrirexUser.ValidateUserName(updated.UserName);
        LorrirexUser.ValidateDisplayName(updated.DisplayName);
        var json = JsonSerializer.Serialize(updated, SqliteLorrirexDatabase.JsonOptions);
        // The user-name key is computed once here and passed down. It can be null, in which case
        // the upsert binds DBNull.
        var userNameKey = SqliteLorrirexDatabase.NameKey(updated.UserName);
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await UpsertUserAsync(connection, updated, json, userNameKey, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts a new row or, on an id conflict, overwrites every column. The only exception is
    /// user_name_key, which the CASE keeps when the stored and incoming user names compare equal.
    /// The IS operator treats two NULLs as equal, so a user with no name keeps its stored key too.
    /// created_at is taken from the record on every save, not just on insert.
    /// </summary>
    private static async ValueTask UpsertUserAsync(
        SqliteConnection connection,
        LorrirexUser updated,
        string json,
        string? userNameKey,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // A same-name save keeps the stored key.
        command.CommandText = """
            INSERT INTO users (id, user_name, json, user_name_key, display_name_key, status, role, created_at)
            VALUES ($id, $userName, $json, $userNameKey, $displayNameKey, $status, $role, $createdAt)
            ON CONFLICT(id) DO UPDATE SET
                user_name = excluded.user_name,
                json = excluded.json,
                user_name_key = CASE
                    WHEN users.user_name IS excluded.user_name THEN users.user_name_key
                    ELSE excluded.user_name_key END,
                display_name_key = excluded.display_name_key,
                status = excluded.status,
                role = excluded.role,
                created_at = excluded.created_at;
            """;
        command.Parameters.AddWithValue("$id", updated.Id);
        // A null user name is stored as SQL NULL rather than an empty string.
        command.Parameters.AddWithValue("$userName", (object?)updated.UserName ?? DBNull.Value);
        command.Parameters.AddWithValue("$userNameKey", userNameKey ?? (object)DBNull.Value);
        // The display-name column uses SortKey, while the user-name column uses NameKey. Searches
        // compute the same two helpers on the query text so each side compares like with like.
        command.Parameters.AddWithValue("$displayNameKey", SqliteLorrirexDatabase.SortKey(updated.DisplayName) ?? (object)DBNull.Value);
        // Status and role are stored as their integer enum values. SearchDirectoryAsync filters on
        // status = 0 and AdminWhere binds integer casts, so both depend on this encoding.
        command.Parameters.AddWithValue("$status", (int)updated.Status);
        command.Parameters.AddWithValue("$role", (int)updated.Role);
        // created_at is stored as the formatted string from FormatTimestamp. AdminWhere formats
        // its createdSince bound with the same helper, so both sides of that comparison use one
        // format.
        command.Parameters.AddWithValue("$createdAt", SqliteLorrirexDatabase.FormatTimestamp(updated.CreatedAt));
        command.Parameters.AddWithValue("$json", json);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<LorrirexUser?> GetUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        // ValidateId rejects null, empty and whitespace-only ids with an ArgumentException.
        ValidateId(userId, nameof(userId));
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT json FROM users WHERE id = $id LIMIT 1;";
        command.Parameters.AddWithValue("$id", userId);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalarAsync yields null when no row matches. Any non-string value also ends up as
        // a null result rather than a cast error.
        return value is string json ? DeserializeUser(json) : null;
    }

    public async ValueTask<LorrirexUser?> GetUserByUserNameAsync(string userName, CancellationToken cancellationToken = default)
    {
        ValidateId(userName, nameof(userName));
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Matches on either the exact stored user name or its computed key. The ORDER BY sorts
        // rows where the exact comparison is true (1) ahead of those matched only by key (0). So
        // if one row's user_name equals the input exactly, that row wins over another that merely
        // shares the key.
        command.CommandText = """
            SELECT json FROM users
            WHERE user_name = $userName OR user_name_key = $userNameKey
            ORDER BY user_name = $userName DESC
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$userName", userName);
        command.Parameters.AddWithValue("$userNameKey", SqliteLorrirexDatabase.NameKey(userName));
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value is string json ? DeserializeUser(json) : null;
    }

    public async ValueTask<IReadOnlyList<LorrirexUser>> ListUsersAsync(int maxCount, CancellationToken cancellationToken = default)
    {
        // Zero and negative counts are rejected; there is no upper cap on maxCount.
        if (maxCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCount), "Max count must be greater than zero.");
        }

        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Orders by the display sort key, then by id for a stable order among equal keys. SQLite
        // sorts NULL keys first in ascending order, so users without a display key lead the list.
        command.CommandText = """
            SELECT json FROM users
            ORDER BY display_name_key, id
            LIMIT $maxCount;
            """;
        command.Parameters.AddWithValue("$maxCount", maxCount);
        var users = new List<LorrirexUser>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            users.Add(DeserializeUser(reader.GetString(0)));
        }

        return users;
    }

    public async ValueTask TouchLastSeenAsync(string userId, DateTimeOffset at, CancellationToken cancellationToken = default)
    {
        ValidateId(userId, nameof(userId));
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Only the lastSeenAt property inside the JSON is rewritten, and no column or UpdatedAt
        // changes. An unknown id updates zero rows and returns without error.
        command.CommandText = "UPDATE users SET json = json_set(json, '$.lastSeenAt', $at) WHERE id = $id;";
        command.Parameters.AddWithValue("$id", userId);
        command.Parameters.AddWithValue("$at", SqliteLorrirexDatabase.FormatTimestamp(at));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask SaveDeviceAsync(LorrirexDevice device, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        // nameof(device.Id) evaluates to "Id", so an exception names the property, not the device
        // parameter.
        ValidateId(device.Id, nameof(device.Id));
        ValidateId(device.UserId, nameof(device.UserId));
        var json = JsonSerializer.Serialize(device, SqliteLorrirexDatabase.JsonOptions);
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // On an id conflict user_id is overwritten as well as the JSON. A device saved with a new
        // owner is therefore found only under that new user afterwards.
        command.CommandText = """
            INSERT INTO devices (id, user_id, json)
            VALUES ($id, $userId, $json)
            ON CONFLICT(id) DO UPDATE SET
                user_id = excluded.user_id,
                json = excluded.json;
            """;
        command.Parameters.AddWithValue("$id", device.Id);
        command.Parameters.AddWithValue("$userId", device.UserId);
        command.Parameters.AddWithValue("$json", json);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }


    public async ValueTask<LorrirexDevice?> GetDeviceAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        ValidateId(deviceId, nameof(deviceId));
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT json FROM devices WHERE id = $id LIMIT 1;";
        command.Parameters.AddWithValue("$id", deviceId);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value is string json ? DeserializeDevice(json) : null;
    }

    public async ValueTask<IReadOnlyList<LorrirexDevice>> GetDevicesForUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        ValidateId(userId, nameof(userId));
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Sorts by the lower-cased displayName read from the JSON, then by id. Devices whose JSON
        // has no displayName produce NULL and sort first.
        command.CommandText = """
            SELECT json FROM devices
            WHERE user_id = $userId
            ORDER BY lower(json_extract(json, '$.displayName')), id;
            """;
        command.Parameters.AddWithValue("$userId", userId);
        var devices = new List<LorrirexDevice>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            devices.Add(DeserializeDevice(reader.GetString(0)));
        }

        return devices;
    }

    public async ValueTask<IReadOnlyList<LorrirexDevice>> GetDevicesForUsersAsync(
        IReadOnlyCollection<string> userIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(userIds);
        // An empty id collection returns an empty list without opening a connection.
        if (userIds.Count == 0)
        {
            return [];
        }

        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The ids are sent as one JSON array parameter and expanded by json_each, so the SQL text
        // and parameter count stay fixed for any list length. Duplicate or unknown ids add no
        // extra rows, and the result order is unspecified.
        command.CommandText = """
            SELECT json FROM devices WHERE user_id IN (SELECT value FROM json_each($userIds));
            """;
        command.Parameters.AddWithValue("$userIds", JsonSerializer.Serialize(userIds));
        var devices = new List<LorrirexDevice>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            devices.Add(DeserializeDevice(reader.GetString(0)));
        }

        return devices;
    }

    public async ValueTask<IReadOnlyList<LorrirexUser>> GetUsersAsync(
        IReadOnlyCollection<string> userIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(userIds);
        if (userIds.Count == 0)
        {
            return [];
        }

        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Same single-JSON-array technique as GetDevicesForUsersAsync: unknown ids are skipped,
        // duplicates collapse, and the order is unspecified.
        command.CommandText = """
            SELECT json FROM users WHERE id IN (SELECT value FROM json_each($userIds));
            """;
        command.Parameters.AddWithValue("$userIds", JsonSerializer.Serialize(userIds));
        var users = new List<LorrirexUser>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            users.Add(DeserializeUser(reader.GetString(0)));
        }

        return users;
    }



    public async ValueTask<UserDirectoryPage> SearchDirectoryAsync(
        string? query,
        UserDirectoryCursor? after,
        int limit,
        CancellationToken cancellationToken = default)
    {
        // The requested limit is clamped, e.g. 0 becomes 1 and 1000 becomes 500.
        var pageSize = Math.Clamp(limit, 1, 500);
        // A null, empty or whitespace query means no name filter; otherwise surrounding spaces are
        // dropped before the keys are computed.
        var trimmed = string.IsNullOrWhiteSpace(query) ? null : query.Trim();
        var sortPrefix = trimmed is null ? null : SqliteLorrirexDatabase.SortKey(trimmed);
        var namePrefix = trimmed is null ? null : SqliteLorrirexDatabase.NameKey(trimmed);

        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Only rows with status 0 are listed. A name match is a half-open range [prefix,
        // PrefixEnd(prefix)) on either the sort key or the name key. The cursor condition keeps
        // rows strictly after (afterKey, afterId) in the same order the query sorts by. NULL
        // display keys are coalesced to '' in the filter, the order and the returned column, so
        // cursors built from them compare consistently.
        command.CommandText = """
            SELECT json, COALESCE(display_name_key, '') FROM users
            WHERE status = 0
              AND ($sortPrefix IS NULL
                   OR (display_name_key >= $sortPrefix AND display_name_key < $sortEnd)
                   OR (user_name_key >= $namePrefix AND user_name_key < $nameEnd))
              AND ($afterKey IS NULL
                   OR COALESCE(display_name_key, '') > $afterKey
                   OR (COALESCE(display_name_key, '') = $afterKey AND id > $afterId))
            ORDER BY COALESCE(display_name_key, ''), id
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$sortPrefix", sortPrefix ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$sortEnd", sortPrefix is null ? DBNull.Value : LorrirexNameKeys.PrefixEnd(sortPrefix));
        command.Parameters.AddWithValue("$namePrefix", namePrefix ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$nameEnd", namePrefix is null ? DBNull.Value : LorrirexNameKeys.PrefixEnd(namePrefix));
        command.Parameters.AddWithValue("$afterKey", after?.SortKey ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$afterId", after?.UserId ?? (object)DBNull.Value);
        // One extra row is requested so the method can tell whether another page exists without a
        // separate count.
        command.Parameters.AddWithValue("$limit", pageSize + 1);

        var rows = new List<(LorrirexUser User, string SortKey)>(pageSize + 1);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The second column is the coalesced sort key, which becomes the cursor key below, so
            // it matches what the WHERE clause compares against.
            rows.Add((DeserializeUser(reader.GetString(0)), reader.GetString(1)));
        }

        var page = rows.Take(pageSize).ToArray();
        // With pageSize 20 and 21 rows read, the first 20 are returned and the cursor comes from
        // the 20th row's key and id. With 20 or fewer rows the cursor is null. A cursor is built
        // only when at least pageSize + 1 rows exist, so page[^1] always has an element.
        var nextCursor = rows.Count > pageSize ? new UserDirectoryCursor(page[^1].SortKey, page[^1].User.Id) : null;
        return new UserDirectoryPage(page.Select(row => row.User).ToArray(), nextCursor);
    }


    public async ValueTask<UserAdminPage> QueryUsersAsync(UserAdminQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Identical WHERE for the count and page queries, with the parameters bound on both commands.
        await using var count = connection.CreateCommand();
        await using var page = connection.CreateCommand();
        // Passing both commands binds every filter parameter on each of them. No creation-date
        // bound or deleted-row exclusion applies to admin queries.
        var where = AdminWhere(query.Search, query.Status, query.Role, null, false, count, page);
        var direction = query.Descending ? "DESC" : "ASC";
        // The ORDER BY column is chosen by mapping a closed enum to a literal — the value itself is
        // never interpolated.
        var order = query.Sort == UserAdminSort.Created ? $"created_at {direction}, id {direction}" : $"COALESCE(display_name_key, '') {direction}, id {direction}";
        // Page size is clamped to 1..200.
        var pageSize = Math.Clamp(query.PageSize, 1, 200);
        count.CommandText = $"SELECT COUNT(*) FROM users {where};";
        page.CommandText = $"SELECT json FROM users {where} ORDER BY {order} LIMIT $limit OFFSET $offset;";
        page.Parameters.AddWithValue("$limit", pageSize);
        // Page numbers below 1 are treated as page 1. The multiplication is done in long, so a
        // large page number cannot overflow int; e.g. Page 3 with size 50 gives offset 100.
        page.Parameters.AddWithValue("$offset", (long)(Math.Max(1, query.Page) - 1) * pageSize);

        // SQLite returns COUNT(*) as a 64-bit integer, which is converted to int here.
        var total = Convert.ToInt32(await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
        var users = new List<LorrirexUser>(pageSize);
        await using var reader = await page.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            users.Add(DeserializeUser(reader.GetString(0)));
        }

        // total counts every row matching the filter, while users holds only the requested page.
        return new UserAdminPage(users, total);
    }

    public async ValueTask<int> CountUsersAsync(UserCountFilter filter, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        await using var connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Counting takes no search text but can apply a creation-date bound and exclude deleted
        // users.
        var where = AdminWhere(null, filter.Status, filter.Role, filter.CreatedSince, filter.ExcludeDeleted, command);
        command.CommandText = $"SELECT COUNT(*) FROM users {where};";
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
    }

    // Builds the shared criteria, binding each parameter on every command that uses it.
    private static string AdminWhere(
        string? search,
        UserStatus? status,
        LorrirexRole? role,
        DateTimeOffset? createdSince,
        bool excludeDeleted,
        params SqliteCommand[] commands)
    {
        // Adds the same name and value to each command, so every command whose text includes the
        // returned WHERE has its parameters.
        void Bind(string name, object value)
        {
            foreach (var command in commands)
            {
                command.Parameters.AddWithValue(name, value);
            }
        }

        var clauses = new List<string>();
        // Clauses are joined with AND. For example, asking for status Deleted while excludeDeleted
        // is set yields a condition no row can satisfy.
        if (status is not null)
        {
            clauses.Add("status = $status");
            Bind("$status", (int)status);
        }

        if (excludeDeleted)
        {
            clauses.Add("status <> $deleted");
            Bind("$deleted", (int)UserStatus.Deleted);
        }

        if (role is not null)
        {
            clauses.Add("role = $role");
            Bind("$role", (int)role);
        }

        if (createdSince is not null)
        {
            clauses.Add("created_at >= $since");
            Bind("$since", SqliteLorrirexDatabase.FormatTimestamp(createdSince.Value));
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            var trimmed = search.Trim();
            // Null keys are replaced by empty strings so the four range parameters are always
            // bound with a value.
            var sortKey = SqliteLorrirexDatabase.SortKey(trimmed) ?? string.Empty;
            var nameKey = SqliteLorrirexDatabase.NameKey(trimmed) ?? string.Empty;
            clauses.Add("((display_name_key >= $sortPrefix AND display_name_key < $sortEnd) OR (user_name_key >= $namePrefix AND user_name_key < $nameEnd))");
            Bind("$sortPrefix", sortKey);
            Bind("$sortEnd", LorrirexNameKeys.PrefixEnd(sortKey));
            Bind("$namePrefix", nameKey);
            Bind("$nameEnd", LorrirexNameKeys.PrefixEnd(nameKey));
        }

        // With no criteria an empty string is returned, and the caller's SELECT runs over the
        // whole table.
        return clauses.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", clauses);
    }

    /// <summary>
    /// A stored JSON literal null makes the deserializer return null, which is turned into an
    /// InvalidOperationException rather than a null record.
    /// </summary>
    private static LorrirexUser DeserializeUser(string json)
        => JsonSerializer.Deserialize<LorrirexUser>(json, SqliteLorrirexDatabase.JsonOptions)
            ?? throw new InvalidOperationException("Stored user JSON deserialized to null.");

    private static LorrirexDevice DeserializeDevice(string json)
        => JsonSerializer.Deserialize<LorrirexDevice>(json, SqliteLorrirexDatabase.JsonOptions)
            ?? throw new InvalidOperationException("Stored device JSON deserialized to null.");

    /// <summary>
    /// Shared by user ids, device ids and the user-name lookup; it rejects null, empty and
    /// whitespace-only values.
    /// </summary>
    private static void ValidateId(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is required.", parameterName);
        }
    }

}
