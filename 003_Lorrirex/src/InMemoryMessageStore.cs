/*
 * Keeps messages in memory by message id, gives each new message a sequence number and each change
 * a revision, so callers can page a conversation by sequence and pull changes by revision. Every
 * write path (save, append, status update, sync flag, prune, delete) runs under one write lock.
 * That lock guards the counters and the per-conversation revision map, while most reads enumerate
 * the concurrent dictionary without it. With server revisions on, Revision and PreviousRevision
 * come from the caller's messages. With them off, one shared counter numbers both sequences and
 * revisions, and each change links to its conversation's prior highest revision. A separate id set
 * flags outgoing messages still awaiting a server sync.
 */
using System.Collections.Concurrent;
using System.Linq;

namespace Lorrirex;

public sealed class InMemoryMessageStore : ISyncableMessageStore, IMessageStore, ISearchableMessageStore, IMessageAppender, ISyncMessageQuery
{
    /// <summary>
    /// Stored messages by id, compared ordinally. Writes put in a new record built with `with`
    /// instead of changing the stored one.
    /// </summary>
    private readonly ConcurrentDictionary<string, StoredMessage> _messages = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a set of message ids; the byte value is ignored. Entries are added only for stored
    /// ids and are dropped when RemoveWhere removes the message.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _needsServerSync = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards every write plus the plain Dictionary and counters below, none of which is
    /// thread-safe by itself.
    /// </summary>
    private readonly object _writeLock = new();
    /// <summary>
    /// Highest local revision per conversation. Only LinkLocked reads or writes it, so it is only
    /// kept when server revisions are off.
    /// </summary>
    private readonly Dictionary<string, long> _latestRevisionByConversation = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared by sequence and revision numbering, so sequences skip values: a new message gets seq
    /// 1, rev 1; an update takes rev 2; the next new message gets seq 3.
    /// </summary>
    private long _counter;
    /// <summary>
    /// Highest sequence ever assigned. Pruning and deleting do not lower it.
    /// </summary>
    private long _latestSequence;
    /// <summary>
    /// When true, incoming messages supply Revision and PreviousRevision instead of the counter.
    /// </summary>
    private readonly bool _serverRevisions;

    public InMemoryMessageStore()
        : this(false)
    {
    }

    public InMemoryMessageStore(bool serverRevisions)
    {
        _serverRevisions = serverRevisions;
    }

    public ValueTask SetNeedsServerSyncAsync(
        string messageId,
        bool needsServerSync,
        CancellationToken cancellationToken = default)
    {
        ValidateMessageId(messageId);
        cancellationToken.ThrowIfCancellationRequested();

        // The flag can only be set for a message that is stored now. The check and the flag share
        // the write lock, so a prune or delete cannot remove the message in between.
        lock (_writeLock)
        {
            if (!_messages.ContainsKey(messageId))
            {
                throw new InvalidOperationException($"Message '{messageId}' is not stored.");
            }

            if (needsServerSync)
            {
                _needsServerSync[messageId] = 1;
            }
            else
            {
                // Clearing a flag that is not set changes nothing.
                _needsServerSync.TryRemove(messageId, out _);
            }
        }

        return ValueTask.CompletedTask;
    }

    public ValueTask<IReadOnlyList<StoredMessage>> GetNeedingServerSyncAsync(
        int maxCount,
        CancellationToken cancellationToken = default)
    {
        if (maxCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCount), "Max count must be greater than zero.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Runs without the lock. A flagged id whose message has since gone maps to null and is
        // dropped, and flagged incoming messages are skipped. Order is highest priority first,
        // then oldest CreatedAt.
        return ValueTask.FromResult<IReadOnlyList<StoredMessage>>(
            _needsServerSync.Keys
                .Select(messageId =>
                {
                    return _messages.TryGetValue(messageId, out var message) ? message : null;
                })
                .Where(message => message is not null && message.Direction == MessageDirection.Outgoing)
                .Select(message => message!)
                .OrderByDescending(message => message.Envelope.Priority)
                .ThenBy(message => message.Envelope.CreatedAt)
                .Take(maxCount)
                .ToArray());
    }

    public ValueTask<StoredMessage> SaveAsync(
        StoredMessage message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        cancellationToken.ThrowIfCancellationRequested();

        StoredMessage stored;
        lock (_writeLock)
        {
            var now = DateTimeOffset.UtcNow;
            // An existing id may be saved again only within the same conversation.
            if (_messages.TryGetValue(message.Envelope.MessageId, out var existing))
            {
                if (!string.Equals(existing.Envelope.ConversationId, message.Envelope.ConversationId, StringComparison.Ordinal))
                {
                    throw LorrirexConversationException.Conflict(
                        $"Message id '{message.Envelope.MessageId}' already belongs to another conversation.");
                }

                // In server mode an older positive revision is ignored and the stored message is
                // returned unchanged; a revision of 0 or less skips this check.
                if (_serverRevisions && message.Revision > 0 && message.Revision < existing.Revision)
                {
                    return ValueTask.FromResult(existing);
                }
                // Server mode keeps the higher revision, so incoming 0 over stored 7 keeps 7.
                // Local mode bumps the counter on every save.
                var revision = _serverRevisions ? Math.Max(message.Revision, existing.Revision) : ++_counter;
                // Sequence and StoredAt carry over from the stored copy, so a re-save keeps the
                // message's place in its conversation.
                stored = message with
                {
                    Sequence = existing.Sequence,
                    StoredAt = existing.StoredAt,
                    Revision = revision,
                    PreviousRevision = _serverRevisions ? message.PreviousRevision : LinkLocked(message.Envelope.ConversationId, revision),
                    LastUpdatedAt = now,
                };
            }
            else
            {
                // A new id is numbered by AddLocked.
                stored = AddLocked(message, now);
            }

            _messages[message.Envelope.MessageId] = stored;
        }

        return ValueTask.FromResult(stored);
    }

    public ValueTask<MessageAppendResult> AppendAsync(
        StoredMessage message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        cancellationToken.ThrowIfCancellationRequested();

        lock (_writeLock)
        {
            // Appending is idempotent: an existing id returns the stored copy with false and
            // nothing is overwritten, even if the content differs.
            if (_messages.TryGetValue(message.Envelope.MessageId, out var existing))
            {
                return ValueTask.FromResult(new MessageAppendResult(existing, false));
            }

            var stored = AddLocked(message, DateTimeOffset.UtcNow);
            _messages[message.Envelope.MessageId] = stored;
            return ValueTask.FromResult(new MessageAppendResult(stored, true));
        }
    }

    /// <summary>
    /// Caller must hold _writeLock, as both callers do.
    /// </summary>
    private StoredMessage AddLocked(StoredMessage message, DateTimeOffset now)
    {
        // A positive incoming sequence is kept, otherwise the next counter value is used. The
        // counter then moves to at least that value: with counter 4 and incoming seq 10, the
        // counter becomes 10, the local revision is 10 and the next new message gets 11.
        var preassigned = message.Sequence > 0 ? message.Sequence : _counter + 1;
        _counter = Math.Max(_counter + 1, preassigned);
        _latestSequence = Math.Max(_latestSequence, preassigned);
        return message with
        {
            Sequence = preassigned,
            Revision = _serverRevisions ? message.Revision : _counter,
            PreviousRevision = _serverRevisions
                ? message.PreviousRevision
                : LinkLocked(message.Envelope.ConversationId, _counter),
            LastUpdatedAt = now,
        };
    }

    /// <summary>
    /// Returns the conversation's prior highest revision (0 if none) and records the new one. Max
    /// stops the entry from going backwards: with prior 3 and revision 8 it returns 3 and stores 8.
    /// </summary>
    private long LinkLocked(string conversationId, long revision)
    {
        var previous = _latestRevisionByConversation.GetValueOrDefault(conversationId);
        _latestRevisionByConversation[conversationId] = Math.Max(previous, revision);
        return previous;
    }

    public ValueTask<StoredMessage?> GetAsync(
        string messageId,
        CancellationToken cancellationToken = default)
    {
        ValidateMessageId(messageId);
        cancellationToken.ThrowIfCancellationRequested();
        // Yields null for an unknown id.
        _messages.TryGetValue(messageId, out var message);
        return ValueTask.FromResult(message);
    }

    public ValueTask<bool> ContainsAsync(string messageId, CancellationToken cancellationToken = default)
    {
        ValidateMessageId(messageId);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_messages.ContainsKey(messageId));
    }

    public ValueTask UpdateStatusAsync(
        string messageId,
        DeliveryStatus status,
        CancellationToken cancellationToken = default)
    {
        ValidateMessageId(messageId);
        cancellationToken.ThrowIfCancellationRequested();

        lock (_writeLock)
        {
            if (!_messages.TryGetValue(messageId, out var current))
            {
                throw new InvalidOperationException($"Message '{messageId}' is not stored.");
            }

            // Setting the same status, or a move DeliveryStatusProgress.CanMove rejects, is
            // ignored without a revision bump.
            if (current.Status == status || !DeliveryStatusProgress.CanMove(current.Status, status))
            {
                return ValueTask.CompletedTask;
            }

            // Server mode leaves Revision as it is, so a status change alone does not move the
            // message in revision-ordered queries.
            var revision = _serverRevisions ? current.Revision : ++_counter;
            _messages[messageId] = current with
            {
                Status = status,
                Revision = revision,
                PreviousRevision = _serverRevisions
                    ? current.PreviousRevision
                    : LinkLocked(current.Envelope.ConversationId, revision),
                LastUpdatedAt = DateTimeOffset.UtcNow,
            };
        }

        return ValueTask.CompletedTask;
    }

    public ValueTask<IReadOnlyList<StoredMessage>> GetPendingAsync(
        int maxCount,
        CancellationToken cancellationToken = default)
    {
        if (maxCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCount), "Max count must be greater than zero.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Outgoing messages that are queued or sending, highest priority first, then oldest
        // CreatedAt.
        return ValueTask.FromResult<IReadOnlyList<StoredMessage>>(
            _messages.Values
                .Where(message => message.Direction == MessageDirection.Outgoing)
                .Where(message => message.Status is DeliveryStatus.Queued or DeliveryStatus.Sending)
                .OrderByDescending(message => message.Envelope.Priority)
                .ThenBy(message => message.Envelope.CreatedAt)
                .Take(maxCount)
                .ToArray());
    }

    public ValueTask<IReadOnlyList<StoredMessage>> ListForConversationAsync(
        string conversationId,
        long afterSequence = 0,
        long? beforeSequence = null,
        int maxCount = 100,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            throw new ArgumentException("Conversation id is required.", nameof(conversationId));
        }

        if (maxCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCount), "Max count must be greater than zero.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // afterSequence is exclusive. Reads run without the lock.
        var query = _messages.Values
            .Where(message => string.Equals(message.Envelope.ConversationId, conversationId, StringComparison.Ordinal))
            .Where(message => message.Sequence > afterSequence);

        // With an upper bound, takes the maxCount messages just below it, then returns them
        // ascending: with seqs 1 to 10, before 8 and max 3, it picks 7, 6, 5 and returns 5, 6, 7.
        if (beforeSequence is not null)
        {
            query = query
                .Where(message => message.Sequence < beforeSequence.Value)
                .OrderByDescending(message => message.Sequence)
                .Take(maxCount)
                .OrderBy(message => message.Sequence);
            return ValueTask.FromResult<IReadOnlyList<StoredMessage>>(query.ToArray());
        }

        // Without an upper bound, returns the first maxCount messages after afterSequence,
        // ascending.
        return ValueTask.FromResult<IReadOnlyList<StoredMessage>>(query
            .OrderBy(message => message.Sequence)
            .Take(maxCount)
            .ToArray());
    }

    public ValueTask<IReadOnlyList<StoredMessage>> ListChangedAfterAsync(
        IReadOnlyCollection<string> conversationIds,
        long afterRevision,
        int maxCount,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conversationIds);
        if (maxCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCount), "Max count must be greater than zero.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // An empty scope returns nothing before any scan.
        if (conversationIds.Count == 0)
        {
            return ValueTask.FromResult<IReadOnlyList<StoredMessage>>(Array.Empty<StoredMessage>());
        }

        var scope = conversationIds.ToHashSet(StringComparer.Ordinal);
        // Ascending revision order makes the last item's revision the highest returned.
        return ValueTask.FromResult<IReadOnlyList<StoredMessage>>(_messages.Values
            .Where(message => message.Revision > afterRevision && scope.Contains(message.Envelope.ConversationId))
            .OrderBy(message => message.Revision)
            .Take(maxCount)
            .ToArray());
    }

    public ValueTask<IReadOnlyDictionary<string, long>> GetLatestRevisionsAsync(
        IReadOnlyCollection<string> conversationIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conversationIds);
        cancellationToken.ThrowIfCancellationRequested();
        var scope = conversationIds.ToHashSet(StringComparer.Ordinal);
        // Computed from stored messages, so conversations without messages are absent instead of
        // 0, and pruning can lower a result.
        return ValueTask.FromResult<IReadOnlyDictionary<string, long>>(_messages.Values
            .Where(message => scope.Contains(message.Envelope.ConversationId))
            .GroupBy(message => message.Envelope.ConversationId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Max(message => message.Revision), StringComparer.Ordinal));
    }

    public ValueTask<IReadOnlyDictionary<string, IReadOnlyList<StoredMessage>>> ListChangesPerConversationAsync(
        IReadOnlyCollection<SyncCursor> cursors,
        int perConversation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(cursors);
        cancellationToken.ThrowIfCancellationRequested();
        // ToDictionary throws if two cursors name the same conversation.
        var after = cursors.ToDictionary(
            cursor => cursor.ConversationId,
            cursor => cursor.AfterRevision,
            StringComparer.Ordinal);
        // perConversation of 0 or less returns an empty map. Conversations with nothing newer than
        // their cursor are absent.
        return ValueTask.FromResult<IReadOnlyDictionary<string, IReadOnlyList<StoredMessage>>>(
            perConversation <= 0
                ? new Dictionary<string, IReadOnlyList<StoredMessage>>(StringComparer.Ordinal)
                : _messages.Values
                    .Where(message => after.TryGetValue(message.Envelope.ConversationId, out var floor)
                        && message.Revision > floor)
                    .GroupBy(message => message.Envelope.ConversationId, StringComparer.Ordinal)
                    .ToDictionary(
                        group => group.Key,
                        group => (IReadOnlyList<StoredMessage>)group
                            .OrderBy(message => message.Revision)
                            .Take(perConversation)
                            .ToArray(),
                        StringComparer.Ordinal));
    }

    public ValueTask<long> GetLatestSequenceAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_writeLock)
        {
            // Read under the lock so the 64-bit value is not torn by a concurrent write.
            return ValueTask.FromResult(_latestSequence);
        }
    }

    public ValueTask<long> GetLatestRevisionAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_writeLock)
        {
            // Server mode uses the highest stored revision, 0 when empty via DefaultIfEmpty. Local
            // mode returns the counter, which also counts sequences and does not drop after
            // pruning.
            return ValueTask.FromResult(_serverRevisions
                ? _messages.Values.Select(message => message.Revision).DefaultIfEmpty().Max()
                : _counter);
        }
    }

    public ValueTask<int> CountForConversationAsync(
        string conversationId,
        long afterSequence,
        string? excludeSenderId = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            throw new ArgumentException("Conversation id is required.", nameof(conversationId));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // afterSequence is exclusive; a null excludeSenderId counts every sender.
        return ValueTask.FromResult(_messages.Values.Count(message =>
            string.Equals(message.Envelope.ConversationId, conversationId, StringComparison.Ordinal)
            && message.Sequence > afterSequence
            && (excludeSenderId is null
                || !string.Equals(message.Envelope.Sender.Id, excludeSenderId, StringComparison.Ordinal))));
    }

    public ValueTask<int> PruneAsync(
        DateTimeOffset olderThan,
        bool tombstonesOnly = false,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Removes messages stored strictly before olderThan. tombstonesOnly limits this to
        // messages whose Deleted header is "true", ignoring case.
        return ValueTask.FromResult(RemoveWhere(message =>
            message.StoredAt < olderThan
            && (!tombstonesOnly || IsTombstoned(message.Envelope))));
    }

    public ValueTask<int> DeleteForConversationAsync(
        string conversationId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            throw new ArgumentException("Conversation id is required.", nameof(conversationId));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Returns the number removed. The conversation's entry in _latestRevisionByConversation is
        // kept, so later local revisions still link to the old highest.
        return ValueTask.FromResult(RemoveWhere(message =>
            string.Equals(message.Envelope.ConversationId, conversationId, StringComparison.Ordinal)));
    }

    public ValueTask<bool> ReferencesFileAsync(
        string conversationId,
        string fileId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_messages.Values.Any(message =>
            string.Equals(message.Envelope.ConversationId, conversationId, StringComparison.Ordinal)
            && string.Equals(LorrirexFileNames.TryGetReferencedFileId(message.Envelope), fileId, StringComparison.Ordinal)));
    }

    public ValueTask<IReadOnlyList<StoredMessage>> SearchAsync(
        IReadOnlyCollection<string> conversationIds,
        string query,
        int maxCount,
        long? beforeSequence = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conversationIds);
        if (maxCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCount), "Max count must be greater than zero.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Both the query and each message's text go through MessageSearchText, and matching is an
        // ordinal substring test on the normalized forms.
        var normalized = MessageSearchText.NormalizeQuery(query);
        // An empty normalized query or an empty scope returns nothing.
        if (normalized.Length == 0 || conversationIds.Count == 0)
        {
            return ValueTask.FromResult<IReadOnlyList<StoredMessage>>(Array.Empty<StoredMessage>());
        }

        var scope = conversationIds.ToHashSet(StringComparer.Ordinal);
        return ValueTask.FromResult<IReadOnlyList<StoredMessage>>(_messages.Values
            .Where(message => scope.Contains(message.Envelope.ConversationId))
            .Where(message => beforeSequence is null || message.Sequence < beforeSequence.Value)
            .Where(message =>
            {
                // Messages with no search text never match.
                var search = MessageSearchText.From(message.Envelope);
                return search is not null
                    && search.Contains(normalized, StringComparison.Ordinal);
            })
            .OrderByDescending(message => message.Sequence)
            .Take(maxCount)
            .ToArray());
    }

    private int RemoveWhere(Func<StoredMessage, bool> predicate)
    {
        var removed = 0;
        lock (_writeLock)
        {
            // A ConcurrentDictionary may be enumerated while removing. The write lock keeps other
            // writers out, but lock-free readers may see a partial removal.
            foreach (var pair in _messages)
            {
                // Counts only ids this call actually removed and clears their sync flags with
                // them.
                if (predicate(pair.Value) && _messages.TryRemove(pair.Key, out _))
                {
                    _needsServerSync.TryRemove(pair.Key, out _);
                    removed++;
                }
            }
        }

        return removed;
    }

    private static bool IsTombstoned(MessageEnvelope envelope)
    {
        return envelope.Headers.TryGetValue(LorrirexHeaders.Deleted, out var value)
            && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static void ValidateMessageId(string messageId)
    {
        // Rejects null, empty and whitespace-only ids.
        if (string.IsNullOrWhiteSpace(messageId))
        {
            throw new ArgumentException("Message id is required.", nameof(messageId));
        }
    }
}
