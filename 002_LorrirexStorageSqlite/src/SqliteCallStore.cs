/*
 * Persists call sessions to a SQLite calls table as JSON, keyed by session id, with conversation
 * id and state also kept in their own columns. Saving stamps a fresh UTC UpdatedAt on a copy,
 * serializes it and upserts the row. Reading fetches the JSON for one id and deserializes it. Each
 * operation opens and disposes its own connection from the shared database object, which also
 * supplies the JSON options, so writes and reads use the same serializer settings.
 */
using System.Data.Common;
using System.Text.Json;
using Lorrirex;
using Microsoft.Data.Sqlite;

namespace Lorrirex.Storage.Sqlite;

/// <summary>SQLite-backed implementation of <see cref="ICallStore"/>.</summary>
public sealed class SqliteCallStore : ICallStore
{
    private readonly SqliteLorrirexDatabase _database;

    /// <summary>Creates a SQLite call store.</summary>
    public SqliteCallStore(SqliteLorrirexDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
    }

    /// <inheritdoc />
    public async ValueTask SaveAsync(CallSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (string.IsNullOrWhiteSpace(session.Id))
        {
            throw new ArgumentException("Session id is required.", nameof(session));
        }

        // The with expression makes a copy, so the caller's session keeps its old UpdatedAt and
        // only the stored copy carries the new time.
        CallSession updated = session with { UpdatedAt = DateTimeOffset.UtcNow };
        string json = JsonSerializer.Serialize(updated, SqliteLorrirexDatabase.JsonOptions);

        await using SqliteConnection connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using SqliteCommand command = connection.CreateCommand();
        // A new id inserts a row, while an existing id overwrites the other three columns in
        // place, so saving the same session twice leaves one row.
        command.CommandText = """
        INSERT INTO calls (id, conversation_id, state, json)
        VALUES ($id, $conversationId, $state, $json)
        ON CONFLICT(id) DO UPDATE SET
            conversation_id = excluded.conversation_id,
            state = excluded.state,
            json = excluded.json;
        """;
        command.Parameters.AddWithValue("$id", updated.Id);
        command.Parameters.AddWithValue("$conversationId", updated.ConversationId);
        // The state column holds the enum's integer value, not its name.
        command.Parameters.AddWithValue("$state", (int)updated.State);
        command.Parameters.AddWithValue("$json", json);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<CallSession?> GetAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new ArgumentException("Session id is required.", nameof(sessionId));
        }

        await using SqliteConnection connection = _database.CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT json FROM calls WHERE id = $id LIMIT 1;";
        command.Parameters.AddWithValue("$id", sessionId);
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // When no row matches, or the result is anything other than a string, the method returns
        // null instead of throwing.
        return value is string json ? Deserialize(json) : null;
    }

    private static CallSession Deserialize(string json)
    {
        // A stored JSON null literal would deserialize to null, so that case throws here.
        return JsonSerializer.Deserialize<CallSession>(json, SqliteLorrirexDatabase.JsonOptions)
               ?? throw new InvalidOperationException("Stored call session JSON deserialized to null.");
    }
}
