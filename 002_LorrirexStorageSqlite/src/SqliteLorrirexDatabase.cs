/*
 * Creates, upgrades and opens a SQLite store for Lorrirex data, and can take an exclusive claim on
 * its file. MigrateAsync turns on WAL mode and works out the current schema version. A file with
 * no tables, or with tables but no schema_version table, gets the baseline Schema stamped as
 * version 1. Each Migrations entry above the current version then runs in its own transaction: its
 * SQL first, then its code step, then its version stamp. The code steps share one pattern: buffer
 * rows through a reader, then write them back one command at a time, all within the step's
 * transaction.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Lorrirex.Serialization;
using Microsoft.Data.Sqlite;

namespace Lorrirex.Storage.Sqlite;

public sealed class SqliteLorrirexDatabase : ILorrirexDatabaseInitializer, IExclusiveDatabase
{
    /// <summary>
    /// Shared by every JSON read in the migration steps and by BackfillMessagesAsync. Being
    /// internal, other classes in the assembly can deserialize with the same settings.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = LorrirexJson.Web;
    /// <summary>
    /// Baseline version 1 schema. Every statement uses IF NOT EXISTS, so MigrateAsync can run it
    /// against a file that already has some of these tables, and existing ones are left alone. The
    /// lower(user_name) unique index here is dropped by the v7 step and is not recreated.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS messages (
            sequence INTEGER PRIMARY KEY AUTOINCREMENT,
            message_id TEXT UNIQUE NOT NULL,
            conversation_id TEXT NOT NULL,
            direction INTEGER NOT NULL,
            status INTEGER NOT NULL,
            priority INTEGER NOT NULL,
            created_at TEXT NOT NULL,
            stored_at TEXT NOT NULL,
            last_updated_at TEXT NOT NULL,
            envelope_json TEXT NOT NULL);
        
        CREATE INDEX IF NOT EXISTS idx_messages_conversation_sequence
            ON messages(conversation_id, sequence);

        CREATE TABLE IF NOT EXISTS conversations (
            id TEXT PRIMARY KEY,
            kind INTEGER NOT NULL,
            title TEXT,
            updated_at TEXT NOT NULL,
            json TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS conversation_participants (
            conversation_id TEXT NOT NULL,
            endpoint_key TEXT NOT NULL,
            status INTEGER NOT NULL,
            PRIMARY KEY (conversation_id, endpoint_key));

        CREATE INDEX IF NOT EXISTS idx_conversation_participants_endpoint
            ON conversation_participants(endpoint_key);

        CREATE TABLE IF NOT EXISTS users (
            id TEXT PRIMARY KEY,
            user_name TEXT,
            json TEXT NOT NULL);

        CREATE UNIQUE INDEX IF NOT EXISTS idx_users_user_name
            ON users(lower(user_name));

        CREATE TABLE IF NOT EXISTS devices (
            id TEXT PRIMARY KEY,
            user_id TEXT NOT NULL,
            json TEXT NOT NULL);

        CREATE INDEX IF NOT EXISTS idx_devices_user_id
            ON devices(user_id);

        CREATE TABLE IF NOT EXISTS calls (
            id TEXT PRIMARY KEY,
            conversation_id TEXT NOT NULL,
            state INTEGER NOT NULL,
            json TEXT NOT NULL);

        CREATE INDEX IF NOT EXISTS idx_calls_conversation_state
            ON calls(conversation_id, state);

        CREATE TABLE IF NOT EXISTS credentials (
            user_id TEXT PRIMARY KEY,
            json TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS tokens (
            token_hash TEXT PRIMARY KEY,
            user_id TEXT,
            expires_at TEXT NOT NULL,
            json TEXT NOT NULL);

        CREATE INDEX IF NOT EXISTS idx_tokens_user_id
            ON tokens(user_id);
        """;

    /// <summary>
    /// MigrateAsync walks this array in order and skips entries at or below the current version, so
    /// entries must stay in ascending version order. An entry may carry SQL, a code step, or both;
    /// SQL runs first. Later steps depend on earlier ones: v3 writes tables that v2 creates, and v9
    /// indexes display_name_key, which v7 adds.
    /// </summary>
    internal static readonly (int Version, string? Sql, MigrationCodeStep? Code)[] Migrations =
    [
        (2, MigrationV2, null),

        // v3 copies every file metadata envelope one at a time, so keep it in
        // code where off-domain input drops only that envelope.
        (3, null, BackfillFileReferencesAsync),

        (4, MigrationV4, null),

        (5, null, AddClientMessagesSyncColumnAsync),

        (6, null, AddMessageSearchTextAsync),

        (7, null, MigrateV7Async),

        (8, MigrationV8, null),

        (9, null, MigrateV9Async),

        (10, null, MigrateV10Async),

        (11, MigrationV11, null),
    ];
    /// <summary>
    /// Kept only as text. Each CreateConnection call builds a fresh connection from it, and
    /// ClaimAsync parses it again to find the data source.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// The open lock file from ClaimAsync. While it is non-null, this instance holds the claim, and
    /// further ClaimAsync calls return at once.
    /// </summary>
    private FileStream? _claim;

    /// <summary>
    /// Rejects null, empty and whitespace-only strings at once. Any other malformed string only
    /// fails later, when a connection is opened or ClaimAsync parses it.
    /// </summary>
    public SqliteLorrirexDatabase(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("Connection string is required.", nameof(connectionString));

        _connectionString = connectionString;
    }

    /// <summary>
    /// Same behaviour as MigrateAsync, so creating a new file and upgrading an existing one follow
    /// the one path.
    /// </summary>
    public ValueTask EnsureCreatedAsync(CancellationToken cancellationToken = default)
        => MigrateAsync(cancellationToken);

    public async ValueTask MigrateAsync(CancellationToken cancellationToken = default)
    {
        // One connection serves the whole upgrade and is disposed when the method returns, whether
        // it succeeds or fails.
        await using SqliteConnection connection = CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // WAL keeps readers out of a writer's way and persists in the file.
        await using (SqliteCommand pragma = connection.CreateCommand())
        {
            // Set before any transaction begins, since SQLite refuses to switch a database into
            // WAL mode from inside a transaction.
            pragma.CommandText = "PRAGMA journal_mode=WAL;";
            await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Both probes run before anything is written. Tables whose names begin with sqlite_ are
        // ignored, so an internal table alone still counts as an empty file.
        bool hasAnyTable = await HasAnyTableAsync(connection, cancellationToken).ConfigureAwait(false);
        bool hasVersionTable = await TableExistsAsync(connection, "schema_version", cancellationToken).ConfigureAwait(false);

        int current;
        // For a new file, the version table and full baseline go in under one transaction, stamped
        // 1. For example, a fresh file leaves current at 1, so the loop below applies versions 2
        // through 11 in turn.
        if (!hasAnyTable)
        {
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await LorrirexSqlMigrations.ExecuteScriptAsync(connection, transaction, SchemaVersionTable, cancellationToken).ConfigureAwait(false);
            await LorrirexSqlMigrations.ExecuteScriptAsync(connection, transaction, Schema, cancellationToken).ConfigureAwait(false);
            await StampVersionAsync(connection, transaction, 1, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            current = 1;
        }
        else if (!hasVersionTable)
        {
            // Same steps as the empty-file case. Schema's IF NOT EXISTS adds any missing baseline
            // tables and keeps the existing ones with their rows.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            // A file predating versioned migrations is stamped as the baseline
            // schema and carried up from there
            await LorrirexSqlMigrations.ExecuteScriptAsync(connection, transaction, SchemaVersionTable, cancellationToken).ConfigureAwait(false);
            await LorrirexSqlMigrations.ExecuteScriptAsync(connection, transaction, Schema, cancellationToken).ConfigureAwait(false);
            await StampVersionAsync(connection, transaction, 1, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            current = 1;
        }
        else
        {
            // Reads the highest stamped version. An empty schema_version table yields 0, so every
            // entry in Migrations runs.
            current = await GetCurrentVersionAsync(connection, cancellationToken).ConfigureAwait(false);
        }

        // For example, a file stamped 6 skips versions 2 to 6 and then runs 7, 8, 9, 10 and 11,
        // each committed before the next starts.
        foreach ((int version, string? sql, MigrationCodeStep? code) in Migrations)
        {
            if (version <= current)
                continue;

            // One transaction per version. If the SQL or code step throws, the await using
            // disposes the transaction without a commit, which rolls back that step's changes
            // together with its stamp. The next MigrateAsync then retries the same version.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            if (sql is not null)
                await LorrirexSqlMigrations.ExecuteScriptAsync(connection, transaction, sql, cancellationToken).ConfigureAwait(false);

            if (code is not null)
                await code(connection, transaction, cancellationToken).ConfigureAwait(false);

            // The stamp is written inside the same transaction as the step, so a version is
            // recorded only when its changes commit.
            await StampVersionAsync(connection, transaction, version, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            current = version;
        }
    }

    /// <summary>v3: each file message already stored is recorded with the
    /// sentinel uploader and bound to its conversation</summary>
    private static async ValueTask BackfillFileReferencesAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        // Buffers every candidate before any insert, so the reader over messages is closed before
        // the writes on the same connection begin.
        var candidates = new List<(string FileId, string Name, string? ContentType, long Size, string CreatedAt, string ConversationId)>();

        await using (SqliteCommand select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // json_extract picks file messages by the payloadType in the stored envelope. The
            // order by created_at then rowid makes the earliest message of each file come first,
            // which matters for the INSERT OR IGNORE below.
            select.CommandText = """
                SELECT conversation_id, created_at, envelope_json
                FROM messages
                WHERE json_extract(envelope_json, '$.payloadType') = $fileType
                ORDER BY created_at, rowid;
                """;
            select.Parameters.AddWithValue("$fileType", LorrirexPayloadTypes.File);

            await using SqliteDataReader reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                string conversationId = reader.GetString(0);
                string createdAt = reader.GetString(1);

                (string FileId, string Name, string? ContentType, long Size)? attachment = TryParseFileMessage(reader.GetString(2));
                // A message whose envelope cannot be parsed gives null and is simply left out; the
                // rest of the backfill goes on.
                if (attachment is not null)
                    candidates.Add((attachment.Value.FileId, attachment.Value.Name, attachment.Value.ContentType, attachment.Value.Size, createdAt, conversationId));
            }
        }

        foreach ((string fileId, string name, string? contentType, long size, string createdAt, string conversationId) in candidates)
        {
            await using (SqliteCommand insertReference = connection.CreateCommand())
            {
                insertReference.Transaction = transaction;
                // file_id is the primary key, so when one file appears in several messages, only
                // the earliest message's name, type, size and time are kept. For example, a file
                // sent in two messages takes its row from the first by created_at.
                insertReference.CommandText = """
                    INSERT OR IGNORE INTO file_references
                        (file_id, uploader_user_id, file_name, content_type, size, uploaded_at)
                    VALUES ($fileId, $uploaderUserId, $fileName, $contentType, $size, $uploadedAt);
                    """;
                insertReference.Parameters.AddWithValue("$fileId", fileId);
                // Every backfilled reference carries this fixed uploader value rather than a user
                // id from the message.
                insertReference.Parameters.AddWithValue("$uploaderUserId", BackfilledUploaderSentinel);
                insertReference.Parameters.AddWithValue("$fileName", (object?)name ?? DBNull.Value);
                insertReference.Parameters.AddWithValue("$contentType", (object?)contentType ?? DBNull.Value);
                insertReference.Parameters.AddWithValue("$size", size);
                // The message's created_at text is copied straight into uploaded_at, with no
                // reparsing.
                insertReference.Parameters.AddWithValue("$uploadedAt", createdAt);
                await insertReference.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // The primary key is the (file_id, conversation_id) pair. A file sent in two
            // conversations gets two bindings, while repeats within one conversation collapse to
            // one.
            await using SqliteCommand bind = connection.CreateCommand();
            bind.Transaction = transaction;
            bind.CommandText = """
                INSERT OR IGNORE INTO file_conversation_bindings (file_id, conversation_id)
                VALUES ($fileId, $conversationId);
                """;
            bind.Parameters.AddWithValue("$fileId", fileId);
            bind.Parameters.AddWithValue("$conversationId", conversationId);
            await bind.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns null for anything it cannot read. The payload must be a JSON string of base64, and
    /// its decoded bytes must deserialize to a FileAttachment with a non-blank FileId.
    /// </summary>
    private static (string FileId, string Name, string? ContentType, long Size)? TryParseFileMessage(string envelopeJson)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(envelopeJson);
            JsonElement root = document.RootElement;
            if (!root.TryGetProperty("payload", out JsonElement payload) || payload.ValueKind != JsonValueKind.String)
                return null;

            // The envelope must also have a sender object with a non-empty id, or the message is
            // skipped; the id itself is not part of the result.
            if (!root.TryGetProperty("sender", out JsonElement sender) || !sender.TryGetProperty("id", out JsonElement senderId))
                return null;
            string? uploaderId = senderId.GetString();
            if (uploaderId is null || uploaderId.Length == 0)
                return null;

            // GetBytesFromBase64 throws FormatException on text that is not valid base64, which
            // the catch below turns into null.
            var attachment = JsonSerializer.Deserialize<FileAttachment>(payload.GetBytesFromBase64(), JsonOptions);
            if (attachment is null || string.IsNullOrWhiteSpace(attachment.FileId))
                return null;

            return (attachment.FileId, attachment.FileName, attachment.ContentType, attachment.Size);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            // InvalidOperationException: a sender, or its id, of another JSON kind than expected.
            return null;
        }
    }

    /// <summary>v5: a database built by an old C# server may already carry the
    /// client_messages table without the column</summary>
    private static async ValueTask AddClientMessagesSyncColumnAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        await using (SqliteCommand check = connection.CreateCommand())
        {
            check.Transaction = transaction;
            check.CommandText = "SELECT COUNT(*) FROM pragma_table_info('client_messages') WHERE name = 'needs_server_sync';";
            object? exists = await check.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            if (exists is long existing && existing > 0)
                return;
        }

        await using SqliteCommand alter = connection.CreateCommand();
        alter.Transaction = transaction;
        // SQLite adds a NOT NULL column to a table that has rows only when a non-null default is
        // given. Default 0 therefore marks every existing row as not needing sync.
        alter.CommandText = """
            ALTER TABLE client_messages ADD COLUMN needs_server_sync INTEGER NOT NULL DEFAULT 0;

            CREATE INDEX IF NOT EXISTS idx_client_messages_needs_sync
                ON client_messages(needs_server_sync);
            """;
        await alter.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>v6: a database built by an old C# server may already carry the
    /// messages table without the column</summary>
    private static async ValueTask AddMessageSearchTextAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        await using (SqliteCommand check = connection.CreateCommand())
        {
            check.Transaction = transaction;
            check.CommandText = "SELECT COUNT(*) FROM pragma_table_info('messages') WHERE name = 'search_text';";
            object? exists = await check.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            if (exists is long existing && existing > 0)
                return;
        }

        // Added without a default, so every existing row starts with NULL until the backfill below
        // fills it.
        await using (SqliteCommand alter = connection.CreateCommand())
        {
            alter.Transaction = transaction;
            alter.CommandText = "ALTER TABLE messages ADD COLUMN search_text TEXT;";
            await alter.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Only text/plain messages are filled. The select is a keyset page: rows after the @after
        // sequence, in sequence order, at most @pageSize at a time. Each row's value comes from
        // MessageSearchText.From and is written by sequence.
        await LorrirexSqlMigrations.BackfillMessagesAsync(connection, transaction, """
            SELECT sequence, envelope_json
            FROM messages
            WHERE sequence > @after
                AND json_extract(envelope_json, '$.payloadType') = 'text/plain'
            ORDER BY sequence
            LIMIT @pageSize;
            """, "UPDATE messages SET search_text = @value WHERE sequence = @sequence;",
            MessageSearchText.From, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>v9: users gain their own status, role and creation time,
    /// previously buried in the serialized json blob. An old database gets
    /// the columns, its indexes, and its existing users' columns filled in
    /// from the json</summary>
    private static async ValueTask MigrateV9Async(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        // Each column is checked before it is added, so a users table that already has some of
        // them is left as it is. created_at has no default and stays NULL for users whose JSON is
        // skipped below.
        await AddColumnIfMissingAsync(connection, transaction, "users", "status", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
        await AddColumnIfMissingAsync(connection, transaction, "users", "role", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
        await AddColumnIfMissingAsync(connection, transaction, "users", "created_at", "TEXT", cancellationToken).ConfigureAwait(false);

        // All ids and JSON blobs are read into memory first, so the reader is closed before the
        // per-user updates run on the same connection.
        var rows = new List<(string Id, string Json)>();
        await using (SqliteCommand select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = "SELECT id, json FROM users;";
            await using SqliteDataReader reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                rows.Add((reader.GetString(0), reader.GetString(1)));
        }

        foreach ((string id, string json) in rows)
        {
            LorrirexUser? user;
            try
            {
                // A user whose JSON fails to parse, or parses to null, keeps the column defaults:
                // status 0, role 0 and created_at NULL.
                user = JsonSerializer.Deserialize<LorrirexUser>(json, JsonOptions);
            }
            catch (JsonException)
            {
                continue;
            }

            if (user is null)
                continue;

            await using SqliteCommand update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE users SET status = $status, role = $role, created_at = $createdAt WHERE id = $id;";
            update.Parameters.AddWithValue("$status", (int)user.Status);
            update.Parameters.AddWithValue("$role", (int)user.Role);
            // Stored through FormatTimestamp, so created_at matches the UTC round-trip text used
            // by every other timestamp column.
            update.Parameters.AddWithValue("$createdAt", FormatTimestamp(user.CreatedAt));
            update.Parameters.AddWithValue("$id", id);
            await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The first index relies on display_name_key, which only exists after the v7 step. That is
        // one reason v9 must run after v7.
        await LorrirexSqlMigrations.ExecuteScriptAsync(connection, transaction, """
            CREATE INDEX IF NOT EXISTS idx_users_status_display_name ON users(status, display_name_key, id);
            CREATE INDEX IF NOT EXISTS idx_users_created_at ON users(created_at);
            CREATE INDEX IF NOT EXISTS idx_users_role ON users(role);
            """, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>v10: messages gain the previous_revision column</summary>
    private static ValueTask MigrateV10Async(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
        => AddColumnIfMissingAsync(connection, transaction, "messages", "previous_revision", "INTEGER", cancellationToken);

    /// <summary>
    /// Thin wrappers used by BackfillUserKeysAsync. A null result from either is written there as
    /// SQL NULL.
    /// </summary>
    internal static string? NameKey(string? name) => LorrirexNameKeys.Identity(name);
    internal static string? SortKey(string? name) => LorrirexNameKeys.Sort(name);

    /// <remarks>
    /// SQLite has no 'ADD COLUMN IF NOT EXISTS', and a migration step that failed or
    /// was repeated can leave the table already updated -- so every ALTER
    /// checks the schema instead of trusting the version marker
    /// </remarks>
    private static async ValueTask AddColumnIfMissingAsync(SqliteConnection connection, SqliteTransaction transaction, string table, string column, string definition, CancellationToken cancellationToken)
    {
        await using (SqliteCommand check = connection.CreateCommand())
        {
            check.Transaction = transaction;
            check.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = $column;";
            check.Parameters.AddWithValue("$column", column);
            object? exists = await check.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            if (exists is long count && count > 0)
                return;
        }

        await using SqliteCommand alter = connection.CreateCommand();
        alter.Transaction = transaction;
        // The definition is appended as given. For example, ("users", "status", "INTEGER NOT NULL
        // DEFAULT 0") yields "ALTER TABLE users ADD COLUMN status INTEGER NOT NULL DEFAULT 0;".
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        await alter.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A database carried up from any earlier schema: columns added
    /// in place, existing rows' values computed from what they already hold.</summary>
    private static async ValueTask MigrateV7Async(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        (string Table, string Column, string Definition)[] addedColumns =
        {
            ("messages", "revision", "INTEGER NOT NULL DEFAULT 0"),
            ("messages", "file_id", "TEXT"),
            ("conversations", "last_activity_at", "TEXT"),
            ("conversation_participants", "last_read_message_id", "TEXT"),
            ("conversation_participants", "last_read_sequence", "INTEGER"),
            ("users", "user_name_key", "TEXT"),
            ("users", "display_name_key", "TEXT"),
            ("client_messages", "server_revision", "INTEGER"),
        };

        // The columns must exist before MigrationV7Sql runs, since that script reads and writes
        // revision, file_id and last_activity_at.
        foreach ((string table, string column, string definition) in addedColumns)
            await AddColumnIfMissingAsync(connection, transaction, table, column, definition, cancellationToken).ConfigureAwait(false);

        // Among other things, this seeds message_counter with the larger of the highest revision
        // and the messages AUTOINCREMENT value. For example, if the highest revision is 120 but
        // sqlite_sequence holds 130 after deletions, the counter starts at 130. INSERT OR IGNORE
        // keeps an existing counter row on a rerun.
        await LorrirexSqlMigrations.ExecuteScriptAsync(connection, transaction, MigrationV7Sql, cancellationToken).ConfigureAwait(false);

        // Same keyset paging as the v6 search-text backfill. Here only file payload messages are
        // selected, and file_id is set to whatever LorrirexFileNames.TryGetReferencedFileId yields
        // for each envelope.
        await LorrirexSqlMigrations.BackfillMessagesAsync(connection, transaction, """
            SELECT sequence, envelope_json
            FROM messages
            WHERE sequence > @after
                AND json_extract(envelope_json, '$.payloadType') = 'application/vnd.lorrirex.file+json'
            ORDER BY sequence
            LIMIT @pageSize;
            """, "UPDATE messages SET file_id = @value WHERE sequence = @sequence;",
            LorrirexFileNames.TryGetReferencedFileId, JsonOptions, cancellationToken).ConfigureAwait(false);

        // Read watermarks move from the conversation json onto the
        // participant rows
        await BackfillReadWatermarksAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        // Runs last in v7, after all user columns exist. It also replaces the name indexes on
        // users.
        await BackfillUserKeysAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask BackfillReadWatermarksAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        // Read in full before writing: the reader shares the connection with
        // the command under it
        var watermarks = new List<(string ConversationId, string EndpointKey, string? MessageId, long? Sequence)>();
        await using (SqliteCommand select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = "SELECT id, json FROM conversations;";
            await using SqliteDataReader reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A conversation whose JSON does not parse is skipped whole, and its participant
                // rows keep their NULL watermarks.
                Conversation? conversation;
                try
                {
                    conversation = JsonSerializer.Deserialize<Conversation>(reader.GetString(1), JsonOptions);
                }
                catch (JsonException)
                {
                    continue;
                }

                // A null conversation, or one with no participant list, contributes nothing.
                foreach (ConversationParticipant participant in conversation?.Participants ?? [])
                {
                    // Participants with neither a message id nor a sequence have nothing to move
                    // and are left out.
                    if (participant.LastReadMessageId is null && participant.LastReadSequence is null)
                        continue;

                    // Written only where the table has no watermark yet
                    // (first migration pass), so a retried transaction keeps
                    // whatever a live server already set
                    watermarks.Add((reader.GetString(0), participant.Endpoint.Key, participant.LastReadMessageId, participant.LastReadSequence));
                }
            }
        }

        // A watermark whose participant has no row in conversation_participants matches no row, so
        // nothing is written for it. For example, a participant whose JSON holds sequence 42 and
        // no message id gets last_read_sequence 42 and last_read_message_id NULL.
        foreach ((string conversationId, string endpointKey, string? messageId, long? sequence) in watermarks)
        {
            await using SqliteCommand update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = """
                UPDATE conversation_participants
                SET last_read_message_id = $messageId, last_read_sequence = $sequence
                WHERE conversation_id = $conversationId
                    AND endpoint_key = $endpointKey
                    AND last_read_message_id IS NULL
                    AND last_read_sequence IS NULL;
                """;
            update.Parameters.AddWithValue("$messageId", (object?)messageId ?? DBNull.Value);
            update.Parameters.AddWithValue("$sequence", (object?)sequence ?? DBNull.Value);
            update.Parameters.AddWithValue("$conversationId", conversationId);
            update.Parameters.AddWithValue("$endpointKey", endpointKey);
            await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Both derived name keys are computed in C# for every user. A user name
    /// whose key collides with an earlier user's keeps its name, with the key
    /// made unique by the user's id, and the name indexes are rebuilt on the
    /// keys afterwards
    /// </summary>
    private static async ValueTask BackfillUserKeysAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        var users = new List<(string Id, string? UserName, string? Display)>();
        await using (SqliteCommand select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // displayName is read from the JSON by SQLite, and rowid order fixes which user counts
            // as earlier when keys collide.
            select.CommandText = "SELECT id, user_name, json_extract(json, '$.displayName') FROM users ORDER BY rowid;";
            await using SqliteDataReader reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                users.Add((
                    reader.GetString(0),
                    reader.IsDBNull(1) ? null : reader.GetString(1),
                    reader.IsDBNull(2) ? null : Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture)));
            }
        }

        // Both name indexes are dropped before any key is written, so no uniqueness check can fail
        // partway through. The old lower(user_name) index is not rebuilt; uniqueness from here on
        // rests on user_name_key alone.
        await LorrirexSqlMigrations.ExecuteScriptAsync(connection, transaction,
            "DROP INDEX IF EXISTS idx_users_user_name; DROP INDEX IF EXISTS idx_users_user_name_key;",
            cancellationToken).ConfigureAwait(false);

        // Ordinal comparison, so keys count as equal only when they match character for character.
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach ((string id, string? userName, string? display) in users)
        {
            string? key = NameKey(userName);
            // For example, if two users' names both give key "k", the earlier row by rowid keeps
            // "k" and the later one gets "k", a NUL character, then its own id. Null keys are
            // never added to the set and stay NULL, which a SQLite unique index allows for any
            // number of rows.
            if (key is not null && !taken.Add(key))
                key = $"{key}\0{id}";

            await using SqliteCommand update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE users SET user_name_key = $userNameKey, display_name_key = $displayNameKey WHERE id = $id;";
            update.Parameters.AddWithValue("$userNameKey", (object?)key ?? DBNull.Value);
            update.Parameters.AddWithValue("$displayNameKey", (object?)SortKey(display) ?? DBNull.Value);
            update.Parameters.AddWithValue("$id", id);
            await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Built only after every key is written. The unique key index then holds because each
        // duplicate was suffixed with its distinct id above.
        await LorrirexSqlMigrations.ExecuteScriptAsync(connection, transaction, """
            CREATE UNIQUE INDEX IF NOT EXISTS idx_users_user_name_key ON users(user_name_key);
            CREATE INDEX IF NOT EXISTS idx_users_user_name_exact ON users(user_name);
            CREATE INDEX IF NOT EXISTS idx_users_display_name_key ON users(display_name_key, id)
            """, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True when at least one table exists whose name does not begin with sqlite_. MigrateAsync
    /// uses this to tell an empty file from an existing one.
    /// </summary>
    private static async ValueTask<bool> HasAnyTableAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%';";
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value is long count && count > 0;
    }

    /// <summary>
    /// Matches the exact table name passed in, which is bound as a parameter.
    /// </summary>
    private static async ValueTask<bool> TableExistsAsync(SqliteConnection connection, string tableName, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name;";
        command.Parameters.AddWithValue("$name", tableName);
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value is long count && count > 0;
    }

    /// <summary>
    /// The cast assumes the stored versions fit in an int, which holds for the version numbers in
    /// Migrations.
    /// </summary>
    private static async ValueTask<int> GetCurrentVersionAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_version;";
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value is long version ? (int)version : 0;
    }

    /// <summary>
    /// Every stamp records the current time in UTC, through the same text format as the other
    /// timestamp columns.
    /// </summary>
    private static ValueTask StampVersionAsync(SqliteConnection connection, SqliteTransaction transaction, int version, CancellationToken cancellationToken)
        => LorrirexSqlMigrations.StampVersionAsync(connection, transaction, version, FormatTimestamp(DateTimeOffset.UtcNow), cancellationToken);

    /// <summary>
    /// Returns an unopened connection on each call. The caller opens it and owns its disposal, as
    /// MigrateAsync does with await using.
    /// </summary>
    public SqliteConnection CreateConnection()
        => new(_connectionString);

    /// <summary>
    /// Used only as uploader_user_id on rows written by the v3 backfill. It begins with a NUL
    /// character.
    /// </summary>
    private const string BackfilledUploaderSentinel = "\0migrated";

    /// <summary>
    /// version is the primary key, so each version can be stamped only once. GetCurrentVersionAsync
    /// takes the largest as the current one.
    /// </summary>
    private const string SchemaVersionTable = """
        CREATE TABLE IF NOT EXISTS schema_version (
            version INTEGER PRIMARY KEY,
            applied_at TEXT NOT NULL);
        """;

    /// <summary>
    /// Runs once per file, guarded only by its version stamp, since none of its CREATE statements
    /// or its ALTER carry IF NOT EXISTS. It also adds sender_id to messages and fills it from each
    /// envelope's sender.id.
    /// </summary>
    private const string MigrationV2 = """
        CREATE TABLE file_references (
            file_id TEXT PRIMARY KEY,
            uploader_user_id TEXT NOT NULL,
            file_name TEXT,
            content_type TEXT,
            size INTEGER,
            uploaded_at TEXT);

        CREATE INDEX idx_file_references_uploader
            ON file_references(uploader_user_id, uploaded_at);

        CREATE TABLE file_conversation_bindings (
            file_id TEXT NOT NULL,
            conversation_id TEXT NOT NULL,
            PRIMARY KEY (file_id, conversation_id));

        CREATE INDEX idx_file_bindings_conversation
            ON file_conversation_bindings(conversation_id);

        CREATE TABLE audit_events (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            at TEXT NOT NULL,
            action TEXT NOT NULL,
            actor TEXT,
            target TEXT,
            detail TEXT,
            remote TEXT);

        CREATE INDEX idx_audit_events_at
            ON audit_events(at);

        CREATE TABLE auth_sessions (
            session_id TEXT PRIMARY KEY,
            user_id TEXT NOT NULL,
            device_id TEXT,
            refresh_token_hash TEXT,
            previous_refresh_token_hash TEXT,
            access_token_hash TEXT,
            refresh_expires_at TEXT,
            revoked_at TEXT,
            json TEXT NOT NULL);

        CREATE UNIQUE INDEX idx_auth_sessions_refresh_hash
            ON auth_sessions(refresh_token_hash);

        CREATE INDEX idx_auth_sessions_user
            ON auth_sessions(user_id);

        CREATE INDEX idx_auth_sessions_access_hash
            ON auth_sessions(access_token_hash);

        CREATE TABLE client_messages (
            message_id TEXT PRIMARY KEY,
            conversation_id TEXT NOT NULL,
            server_sequence INTEGER,
            direction INTEGER,
            status INTEGER,
            priority INTEGER,
            created_at TEXT,
            stored_at TEXT,
            last_updated_at TEXT,
            sender_id TEXT,
            envelope_json TEXT);

        CREATE INDEX idx_client_messages_conversation_sequence
            ON client_messages(conversation_id, server_sequence);

        CREATE INDEX idx_client_messages_conversation_created
            ON client_messages(conversation_id, created_at);

        CREATE INDEX idx_client_messages_status
            ON client_messages(status);

        ALTER TABLE messages ADD COLUMN sender_id TEXT;

        UPDATE messages SET sender_id = json_extract(envelope_json, '$.sender.id');

        CREATE INDEX idx_messages_conversation_sender
            ON messages(conversation_id, sender_id, sequence);
        """;

    /// <summary>
    /// The CHECK on id allows server_settings at most one row, with id 1.
    /// </summary>
    private const string MigrationV4 = """
        CREATE TABLE IF NOT EXISTS server_settings (
            id INTEGER PRIMARY KEY CHECK (id = 1),
            json TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS external_identities (
            issuer TEXT NOT NULL,
            subject TEXT NOT NULL,
            user_id TEXT NOT NULL,
            created_at TEXT NOT NULL,
            PRIMARY KEY (issuer, subject));

        CREATE INDEX IF NOT EXISTS idx_external_identities_user
            ON external_identities(user_id);
        """;

    /// <summary>
    /// Each index pairs a lookup column with id, so rows sharing an action, actor or target are
    /// kept in insertion order within the index.
    /// </summary>
    private const string MigrationV11 = """
        CREATE INDEX IF NOT EXISTS idx_audit_events_action ON audit_events(action, id);
        CREATE INDEX IF NOT EXISTS idx_audit_events_actor ON audit_events(actor, id);
        CREATE INDEX IF NOT EXISTS idx_audit_events_target ON audit_events(target, id);
        """;

    /// <summary>
    /// One row per (user, contact) pair. A second row for the same pair is rejected by the primary
    /// key.
    /// </summary>
    private const string MigrationV8 = """
        CREATE TABLE IF NOT EXISTS contacts (
            user_id TEXT NOT NULL,
            contact_user_id TEXT NOT NULL,
            state INTEGER NOT NULL,
            since TEXT NOT NULL,
            PRIMARY KEY (user_id, contact_user_id));
        """;

    /// <summary>
    /// v7: each message takes its sequence as its revision, and a single
    /// counter row is seeded from the highest revision or sequence seen so
    /// far. Indexes cover revision, storage time and file lookups, and each
    /// conversation's last activity is seeded from its newest stored message,
    /// falling back to its update time
    /// </summary>
    private const string MigrationV7Sql = """
        UPDATE messages SET revision = sequence WHERE revision = 0;

        CREATE TABLE IF NOT EXISTS message_counter (
            id INTEGER PRIMARY KEY CHECK (id = 1),
            value INTEGER NOT NULL);

        INSERT OR IGNORE INTO message_counter (id, value)
        VALUES (1, max(
            COALESCE((SELECT MAX(revision) FROM messages), 0),
            COALESCE((SELECT seq FROM sqlite_sequence WHERE name = 'messages'), 0)));

        CREATE INDEX IF NOT EXISTS idx_messages_revision
            ON messages(revision);

        CREATE INDEX IF NOT EXISTS idx_messages_conversation_revision
            ON messages(conversation_id, revision);

        CREATE INDEX IF NOT EXISTS idx_messages_stored_at
            ON messages(stored_at);

        CREATE INDEX IF NOT EXISTS idx_messages_conversation_file
            ON messages(conversation_id, file_id) WHERE file_id IS NOT NULL;

        UPDATE conversations
        SET last_activity_at = COALESCE(
            (SELECT MAX(m.stored_at) FROM messages m WHERE m.conversation_id = conversations.id),
            updated_at)
        WHERE last_activity_at IS NULL;

        CREATE INDEX IF NOT EXISTS idx_auth_sessions_previous_refresh_hash
            ON auth_sessions(previous_refresh_token_hash);

        CREATE INDEX IF NOT EXISTS idx_tokens_expires_at
            ON tokens(expires_at);

        CREATE INDEX IF NOT EXISTS idx_client_messages_revision
            ON client_messages(server_revision)
        """;

    /// <summary>
    /// Holds a lock file open with no sharing, so a second process that calls ClaimAsync on the
    /// same database file fails. It does nothing for in-memory databases, an empty data source, or
    /// when this instance already holds the claim.
    /// </summary>
    public async ValueTask ClaimAsync(TimeSpan wait, CancellationToken cancellationToken = default)
    {
        var builder = new SqliteConnectionStringBuilder(_connectionString);
        if (_claim is not null || builder.Mode == SqliteOpenMode.Memory || string.IsNullOrWhiteSpace(builder.DataSource) || builder.DataSource == ":memory:")
            return;

        // The lock file sits beside the database, with ".server" appended to the path. For
        // example, data/lorrirex.db gives data/lorrirex.db.server.
        string lockPath = Path.GetFullPath(builder.DataSource) + ".server";
        // The deadline is fixed once, so the whole retry loop is bounded by wait rather than each
        // attempt.
        DateTimeOffset deadline = DateTimeOffset.UtcNow + wait;
        while (true)
        {
            try
            {
                // With FileShare.None, the open fails with IOException while another handle holds
                // the file.
                _claim = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                break;
            }
            catch (IOException) when (DateTimeOffset.UtcNow < deadline)
            {
                // Cancelling the token during this delay ends the method with an
                // OperationCanceledException rather than the InvalidOperationException below.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            }
            catch (IOException exc)
            {
                // Reached only once the deadline has passed. The IOException is kept as the inner
                // exception.
                throw new InvalidOperationException(
                    $"Another Lorrirex server is using the database '{builder.DataSource}'. Lorrirex runs one server per database: stop the other one, or point this one at its own database.",
                    exc);
            }
        }
    }

    /// <summary>
    /// The shape of every code step in Migrations. Each step receives the open connection and the
    /// step's transaction, and must set that transaction on every command it creates.
    /// </summary>
    internal delegate ValueTask MigrationCodeStep(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken);
    /// <summary>
    /// Converts to UTC before formatting, so every stored value carries the same +00:00 offset.
    /// Same-offset round-trip text sorts in time order, which ORDER BY created_at and
    /// MAX(stored_at) in the migrations rely on.
    /// </summary>
    internal static string FormatTimestamp(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// RoundtripKind keeps the offset written in the text, so values from FormatTimestamp read back
    /// as UTC.
    /// </summary>
    internal static DateTimeOffset ParseTimestamp(string value) => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
