using System.Data.Common;
using System.Text.Json;

namespace Lorrirex;

/// <summary>
/// Small helpers shared by LORRIREX migration implementations; SQL itself stays in each provider.
/// </summary>
public static class LorrirexSqlMigrations
{
    /// <summary>
    /// Each backfill select asks for at most this many rows; a shorter page ends the loop.
    /// </summary>
    private const int BackfillPageSize = 1000;

    /// <summary>
    /// Splits an embedded multi-statement script into individual trimmed statements.
    /// </summary>
    public static IEnumerable<string> SplitStatements(string script)
    {
        ArgumentNullException.ThrowIfNull(script);
        // Splitting is purely textual, so a semicolon inside a string literal or comment would
        // also cut the statement there.
        foreach (var statement in script.Split(';'))
        {
            var trimmed = statement.Trim();
            // Empty pieces, such as the one after a trailing semicolon, are dropped rather than
            // sent as blank commands.
            if (trimmed.Length > 0) yield return trimmed;
        }
    }

    /// <summary>
    /// Executes each <c>;</c>-separated statement of an embedded script on the given connection/transaction.
    /// </summary>
    public static async ValueTask ExecuteScriptAsync(
        DbConnection connection, DbTransaction transaction, string script, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        foreach (var statement in SplitStatements(script))
        {
            // One command per statement, all enlisted in the caller's transaction, so a failing
            // statement surfaces before later ones run.
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = statement;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Records a completed migration step in the <c>schema_version</c> ledger (portable across providers).
    /// </summary>
    public static async ValueTask StampVersionAsync(
        DbConnection connection, DbTransaction transaction, int version, string appliedAt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // ON CONFLICT DO NOTHING makes re-stamping an already recorded version a no-op instead of
        // a key violation.
        command.CommandText = "INSERT INTO schema_version (version, applied_at) VALUES (@version, @appliedAt) ON CONFLICT (version) DO NOTHING;";
        AddParameter(command, "@version", version);
        AddParameter(command, "@appliedAt", appliedAt);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keyset-paginates <c>message_envelopes</c> (sequence ascending — no whole-table buffering), deriving a generated column from each envelope's persisted JSON.
    /// </summary>
    /// <param name="selectPageSql">
    /// Must select <c>sequence</c> (integer) first and <c>envelope_json</c> (text) second, binding
    /// <c>@after</c> and <c>@pageSize</c>. Rows whose JSON cannot be deserialized, or whose envelope
    /// yields no derived value, are skipped.
    /// </param>
    /// <param name="updateSql">
    /// Must bind <c>@value</c> and filter on <c>@sequence</c>, since the backfill needs each row's
    /// sequence number as its key.
    /// </param>
    public static async ValueTask BackfillMessagesAsync(
        DbConnection connection, DbTransaction transaction,
        string selectPageSql, string updateSql, Func<MessageEnvelope, object?> derive,
        JsonSerializerOptions jsonOptions, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(derive);
        // The cursor starts at 0, so the first page covers every sequence greater than 0.
        var lastSequence = 0L;
        while (true)
        {
            var page = new List<(long sequence, string json)>();
            // The page is fully read and the reader disposed before any update runs, since many
            // providers reject a second command while a reader is open on the connection.
            await using (var select = connection.CreateCommand())
            {
                select.Transaction = transaction;
                select.CommandText = selectPageSql;
                AddParameter(select, "@after", lastSequence);
                AddParameter(select, "@pageSize", BackfillPageSize);
                await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    page.Add((reader.GetInt64(0), reader.GetString(1)));
            }

            foreach (var (sequence, json) in page)
            {
                // The cursor advances even for skipped rows; otherwise an unparseable row at the
                // page end would be selected again forever.
                lastSequence = sequence;
                object? value;
                try
                {
                    var envelope = JsonSerializer.Deserialize<MessageEnvelope>(json, jsonOptions);
                    value = envelope is null ? null : derive(envelope);
                }
                catch (JsonException)
                {
                    // Only JsonException is swallowed; exceptions thrown by derive propagate and
                    // abort the backfill.
                    continue;
                }
                if (value is null)
                {
                    continue;
                }
                await using var update = connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = updateSql;
                AddParameter(update, "@value", value);
                AddParameter(update, "@sequence", sequence);
                await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // A full page of 1000 may be the last one; the next pass then reads an empty page and
            // stops.
            if (page.Count < BackfillPageSize) break;
        }
    }

    private static void AddParameter(DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
