/*
 * Keeps the chat session's in-memory view and local store in step with the server and the message
 * stream. ApplyBootstrapAsync is the main entry: it runs under a gate and a ticket check, merges
 * live conversation edits, saves users, keys and conversations through error-swallowing wrappers,
 * replays messages through AddOrUpdateMessage and may prune conversations the server no longer
 * lists. AddOrUpdateMessage and CreateViewModel turn envelopes into timeline items under
 * _stateLock, which also guards the user, unread, read-state and image maps. Image previews,
 * attachments and avatars are fetched lazily, with in-flight and backoff bookkeeping so that
 * repeated renders do not repeat downloads.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Lorrirex.Client.Services;

public sealed partial class LorrirexChatService : IAsyncDisposable
{
    /// <summary>
    /// Drops every per-conversation map entry in one locked step, so a concurrent reader never sees
    /// a conversation that is half removed.
    /// </summary>
    private void RemoveConversationFromView(string conversationId)
    {
        lock (_stateLock)
        {
            _timeline.RemoveConversation(conversationId);
            _unreadCounts.Remove(conversationId);
            _readStates.Remove(conversationId);
            _historyExhausted.Remove(conversationId);
            _isLoadingOlder.Remove(conversationId);
            _hydratedConversations.Remove(conversationId);
            _historyGaps.Remove(conversationId);
        }
    }

    /// <summary>
    /// Falls back to the first conversation when the active id is unset or stale; with an empty
    /// list the null-forgiving operator lets null through.
    /// </summary>
    private Conversation ResolveActiveConversation() =>
        Conversations.FirstOrDefault(conversation => string.Equals(conversation.Id, _activeConversationId, StringComparison.Ordinal)) ??
        Conversations.FirstOrDefault()!;

    private async ValueTask ApplyBootstrapAsync(
        LorrirexBootstrapResponse bootstrap,
        long ticket,
        string? activeConversationId,
        CancellationToken cancellationToken)
    {
        // Waits with CancellationToken.None so a cancelled caller still enters the gate, which
        // keeps the Release in the finally block paired with a taken slot.
        await _bootstrapApplyGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
        // An older ticket than the one already applied must not overwrite users, conversations or
        // counters, but its messages are still merged, because AddOrUpdateMessage only moves
        // status and sequence forward.
        if (ticket < _appliedBootstrapTicket)
        {
            foreach (var message in bootstrap.Messages.OrderBy(message => message.Sequence))
            {
                AddOrUpdateMessage(message.Envelope, message.Sequence, message.SourceTransport, message.Status);
                await PersistMessageAsync(message, cancellationToken).ConfigureAwait(false);
            }

            return;
        }

        // The ticket is recorded before any await so a later, slower bootstrap with a lower ticket
        // takes the stale branch above.
        _appliedBootstrapTicket = ticket;
        // Live changes recorded during or after this bootstrap's request replace the server's
        // copies.
        var conversations = MergeLiveConversationChanges(bootstrap.Conversations, ticket);
        CurrentUser = bootstrap.CurrentUser;
        IsCurrentUserAdmin = bootstrap.IsAdmin;
        Capabilities = bootstrap.Capabilities;
        DiscoveryMode = bootstrap.DiscoveryMode;
        ApplyBootstrapContacts(bootstrap.Contacts, ticket);
        _activeConversationId = activeConversationId;
        LorrirexUser[] users;
        lock (_stateLock)
        {
            // WithKnownAvatar runs under the lock because it reads shared state.
            users = bootstrap.Users.Select(WithKnownAvatar).ToArray();
        }

        Users = users;
        Conversations = conversations;
        SeedSyncCursors(bootstrap, conversations);
        // If the requested active id is not in the new list, the first conversation becomes
        // active, or null when there are none.
        if (Conversations.All(conversation => !string.Equals(conversation.Id, _activeConversationId, StringComparison.Ordinal)))
        {
            _activeConversationId = Conversations.FirstOrDefault()?.Id;
        }

        lock (_stateLock)
        {
            foreach (var user in users)
            {
                // Bootstrap users overwrite existing entries; contacts only fill ids that are
                // still missing, so the server user record wins.
                _usersById[user.Id] = user;
            }

            foreach (var contact in Contacts)
            {
                _usersById.TryAdd(contact.User.Id, contact.User);
            }
        }

        foreach (var user in users)
        {
            await SaveUserThroughAsync(user, cancellationToken).ConfigureAwait(false);
        }

        await SaveDeviceKeysThroughAsync(bootstrap, cancellationToken).ConfigureAwait(false);

        foreach (var conversation in conversations)
        {
            await SaveConversationThroughAsync(conversation, cancellationToken).ConfigureAwait(false);
        }

        foreach (var message in bootstrap.Messages.OrderBy(message => message.Sequence))
        {
            AddOrUpdateMessage(message.Envelope, message.Sequence, message.SourceTransport, message.Status);
            await PersistMessageAsync(message, cancellationToken).ConfigureAwait(false);
        }

        // A response that reached the cap may be truncated, so only a shorter list is trusted to
        // delete locally cached conversations.
        if (bootstrap.Conversations.Count < BootstrapConversationCap)
        {
            await ReconcileConversationsAsync(conversations, cancellationToken).ConfigureAwait(false);
        }

        IceServers = bootstrap.IceServers
            .Select(server => new IceServerConfig(server.Urls.ToArray(), server.Username, server.Credential))
            .ToArray();

        lock (_stateLock)
        {
            // Unread counts are rebuilt from the server rather than merged, and the open
            // conversation is forced to zero since the user is looking at it.
            _unreadCounts.Clear();
            foreach (var (conversationId, count) in bootstrap.UnreadCounts)
            {
                _unreadCounts[conversationId] = count;
            }

            if (_activeConversationId is not null)
            {
                _unreadCounts[_activeConversationId] = 0;
            }

            _onlineUserIds.Clear();
            foreach (var userId in bootstrap.OnlineUserIds)
            {
                _onlineUserIds.Add(userId);
            }

            _readStates.Clear();
            foreach (var (conversationId, cursors) in bootstrap.ReadStates)
            {
                // Each conversation's read cursors map a participant address to the last sequence
                // read, keyed with ordinal comparison.
                var cursorMap = new Dictionary<string, long>(StringComparer.Ordinal);
                foreach (var (address, sequence) in cursors)
                {
                    cursorMap[address] = sequence;
                }

                _readStates[conversationId] = cursorMap;
            }
        }
        }
        finally
        {
            _bootstrapApplyGate.Release();
        }
    }

    private void RecordLiveConversationChange(string conversationId, Conversation conversation)
    {
        lock (_stateLock)
        {
            // Stamps the change with the bootstrap ticket current at that moment, which
            // MergeLiveConversationChanges compares against a finishing bootstrap.
            _liveConversationChanges[conversationId] = (Interlocked.Read(ref _bootstrapTicket), conversation);
        }
    }

    private IReadOnlyList<Conversation> MergeLiveConversationChanges(IReadOnlyList<Conversation> conversations, long ticket)
    {
        lock (_stateLock)
        {
            // Drops changes stamped before this bootstrap's ticket, because that bootstrap already
            // reflects them. Example: a change stamped 4 is removed when bootstrap 5 applies, but
            // kept and used when bootstrap 4 applies.
            foreach (var conversationId in _liveConversationChanges
                .Where(pair => ticket > pair.Value.Ticket)
                .Select(pair => pair.Key)
                .ToArray())
            {
                _liveConversationChanges.Remove(conversationId);
            }

            if (_liveConversationChanges.Count == 0)
            {
                return conversations;
            }

            // Server entries with a pending live change are removed, then the live versions are
            // appended. A null live entry is skipped, so that id leaves the result.
            var merged = conversations.Where(conversation => !_liveConversationChanges.ContainsKey(conversation.Id)).ToList();
            foreach (var (_, conversation) in _liveConversationChanges.Values)
            {
                if (conversation is not null)
                {
                    merged.Add(conversation);
                }
            }

            return merged;
        }
    }

    private async ValueTask SaveUserThroughAsync(LorrirexUser user, CancellationToken cancellationToken)
    {
        try
        {
            // Only SQLite, invalid-operation and argument failures are swallowed; other
            // exceptions, including cancellation, reach ApplyBootstrapAsync.
            await _userStore.SaveUserAsync(user, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException or ArgumentException)
        {
            // A persistence failure must not make the authenticated session fail.
        }
    }

    private async ValueTask SaveDeviceKeysThroughAsync(LorrirexBootstrapResponse bootstrap, CancellationToken cancellationToken)
    {
        try
        {
            await BootstrapDeviceTrust.ApplyAsync(_userStore, bootstrap, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException or ArgumentException)
        {
            // Device trust remains safe to retry on the next bootstrap.
        }
    }

    private async ValueTask SaveConversationThroughAsync(Conversation conversation, CancellationToken cancellationToken)
    {
        try
        {
            await _conversationStore.SaveAsync(conversation, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException or ArgumentException)
        {
            // The in-memory session should remain usable even if local persistence fails.
        }
    }

    /// <summary>
    /// Removes cached conversations that the authenticated server no longer
    /// includes in its bootstrap. Only a complete response may delete rows;
    /// otherwise an unseen participant-owned conversation could be removed even
    /// though the server still holds it beyond the client's limit.
    /// </summary>
    private async ValueTask ReconcileConversationsAsync(
        IReadOnlyList<Conversation> authoritative,
        CancellationToken cancellationToken)
    {
        // Checks the merged list again, so even a short bootstrap does not prune once live changes
        // push the count to the cap.
        if (CurrentUser is null || authoritative.Count >= BootstrapConversationCap)
        {
            return;
        }

        var keep = new HashSet<string>(
            authoritative.Select(conversation => conversation.Id),
            StringComparer.Ordinal);
        IReadOnlyList<Conversation> stored;
        try
        {
            // Up to 1000 stored conversations for the current user's address are compared; any
            // beyond that are left alone.
            stored = await _conversationStore
                .ListForParticipantAsync(CurrentUser.Address, maxCount: 1000, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            // If the store cannot be listed, nothing is deleted.
            return;
        }

        foreach (var conversation in stored)
        {
            if (!keep.Contains(conversation.Id))
            {
                // Each missing id is removed from both the store and the in-memory view.
                await DeleteConversationLocallyAsync(conversation.Id, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async ValueTask DeleteConversationLocallyAsync(string conversationId, CancellationToken cancellationToken)
    {
        try
        {
            await _conversationStore.DeleteAsync(conversationId, cancellationToken).ConfigureAwait(false);
            // The message store is optional; without it only the conversation row is deleted.
            if (_sqliteMessageStore is not null)
            {
                await _sqliteMessageStore.DeleteForConversationAsync(conversationId, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            // The local UI still needs to converge with the owner's deletion.
        }

        // The view is updated even when the store calls failed.
        RemoveConversationFromView(conversationId);
        Conversations = Conversations.Where(existing =>
            !string.Equals(existing.Id, conversationId, StringComparison.Ordinal)).ToArray();

        if (string.Equals(_activeConversationId, conversationId, StringComparison.Ordinal))
        {
            // Deleting the open conversation moves focus to the first remaining one and clears the
            // reply target, which may point into the deleted thread.
            _activeConversationId = Conversations.FirstOrDefault()?.Id;
            ReplyTarget = null;
        }
    }

    /// <summary>
    /// Creates or updates the local view and indexes for one envelope.
    /// A status is adopted when it reports a relay or advances the existing
    /// status rank.
    /// </summary>
    private ChatMessageViewModel AddOrUpdateMessage(MessageEnvelope envelope, long? sequence, string sourceTransport, DeliveryStatus? status)
    {
        // Tombstone and edit headers are read outside the lock since they depend only on the
        // envelope.
        var deleted = IsTombstoned(envelope);
        var editedAt = ReadEditedAt(envelope);

        lock (_stateLock)
        {
            if (_timeline.TryGet(envelope.MessageId, out var existing))
            {
                // Relay statuses are always adopted; any other status only advances.
                if (status is { } next && (next is DeliveryStatus.RelayedByBlueToothMesh or DeliveryStatus.RelayedByIpMesh or DeliveryStatus.RelayedByStoreAndForwardServer || StatusRank(next) > StatusRank(existing.Status)))
                {
                    existing.Status = next;
                }

                // Only a positive sequence greater than the current one is applied. Example:
                // existing 7 with incoming 5 stays 7, and null with 9 becomes 9.
                if (sequence is > 0 and var value && (existing.Sequence is null || existing.Sequence < value))
                {
                    _timeline.SetSequence(existing, value);
                }

                // A tombstone and an edit are both absolute facts. Whether they
                // arrive over live delivery, a replayed outbox row, or a later
                // relay copy, the retained envelope is authoritative and must
                // replace any stale local projection idempotently.
                if (deleted && !existing.IsDeleted)
                {
                    existing.IsDeleted = true;
                    existing.Content = string.Empty;
                    existing.Reactions = EmptyReactions;
                }
                else if (editedAt is not null && envelope.PayloadType == "text/plain" && !existing.IsDeleted)
                {
                    existing.Content = envelope.GetTextPayload();
                    existing.EditedAt = editedAt;
                }

                // Received copies carry the current reactions in their headers
                // and are treated as authoritative.
                if (!existing.IsDeleted && sourceTransport != "local")
                {
                    existing.Reactions = MessageReactions.Parse(envelope.Headers);
                }

                return existing;
            }

            // New items are built inside the lock because CreateViewModel reads _usersById and the
            // timeline for reply previews.
            var timelineItem = CreateViewModel(envelope, sequence, sourceTransport, status, deleted, editedAt);
            _timeline.Add(timelineItem);
            // Conversations that are not open are trimmed back to one history page once they pass
            // the ceiling, which bounds memory; the active one keeps everything loaded.
            if (!string.Equals(timelineItem.ConversationId, _activeConversationId, StringComparison.Ordinal)
                && _timeline.Count(timelineItem.ConversationId) > InactiveConversationCeiling)
            {
                TrimConversationLocked(timelineItem.ConversationId, HistoryPageSize);
            }

            return timelineItem;
        }
    }

    private ChatMessageViewModel CreateViewModel(
        MessageEnvelope envelope,
        long? sequence,
        string sourceTransport,
        DeliveryStatus? status,
        bool isDeleted,
        DateTimeOffset? editedAt)
    {
        var author = ResolveSender(envelope);
        FileAttachment? attachment = null;
        CallEventInfo? callEvent = null;
        string content;
        if (isDeleted)
        {
            // Never expose the original payload of a tombstoned message.
            content = string.Empty;
        }
        else if (envelope.PayloadType == "text/plain")
        {
            // Text payloads are shown as is; file and call-event payloads are JSON, and anything
            // else is shown only by type and byte count.
            content = envelope.GetTextPayload();
        }
        else if (envelope.PayloadType == "application/vnd.lorrirex.file+json")
        {
            attachment = TryGetJsonPayload<FileAttachment>(envelope);
            // A file payload that fails to parse still produces a row, labelled "[file]" with no
            // attachment.
            content = attachment?.FileName ?? "[file]";
        }
        else if (envelope.PayloadType == "application/vnd.lorrirex.call-event+json")
        {
            var notice = TryGetJsonPayload<CallEventNotice>(envelope);
            if (notice is not null)
            {
                callEvent = new CallEventInfo(notice.Kind, notice.Video, notice.DurationSeconds);
                content = CallEventLabel(notice);
            }
            else
            {
                content = "Call";
            }
        }
        else
        {
            content = $"[{envelope.PayloadType}] {envelope.Payload.Length} bytes";
        }

        string? replyPreview = null;
        // A reply preview is filled only if the parent is already in the timeline; a parent that
        // arrives later leaves it null.
        if (envelope.PreviousMessageId is not null && _timeline.TryGet(envelope.PreviousMessageId, out var parent))
        {
            replyPreview = parent.IsDeleted ? "Message deleted" : parent.Content;
        }

        return new ChatMessageViewModel
        {
            MessageId = envelope.MessageId,
            Sequence = sequence,
            ConversationId = envelope.ConversationId,
            SenderUserId = author.Id,
            AuthorName = author.DisplayName,
            AvatarClass = ResolveAvatarClass(author.Id),
            CreatedAt = envelope.CreatedAt,
            Timestamp = envelope.CreatedAt.ToLocalTime().ToString("HH:mm"),
            Content = content,
            IsLocal = CurrentUser is not null && envelope.Sender.IsSameEndpoint(CurrentUser.Address),
            SourceTransport = sourceTransport,
            Status = status,
            IsDeleted = isDeleted,
            EditedAt = editedAt,
            ReplyToMessageId = envelope.PreviousMessageId,
            ReplyToPreview = replyPreview,
            Attachment = attachment,
            CallEvent = callEvent,
            Route = ClassifyRoute(sourceTransport),
            Reactions = isDeleted ? EmptyReactions : MessageReactions.Parse(envelope.Headers)
        };
    }

    /// <summary>
    /// Returns a cached data: URI for an image attachment, or null while it is
    /// still loading. A null result queues one background download.
    /// </summary>
    public string? GetImagePreview(ChatMessageViewModel message)
    {
        var attachment = message.Attachment;
        // Only undeleted image attachments within the inline size limit get a preview; the content
        // type check ignores case.
        if (message.IsDeleted
            || attachment is null
            || attachment.ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true
            || attachment.Size > MaxInlineImageBytes)
        {
            return null;
        }

        // The cache is checked without the lock, so the common hit path does not take it.
        if (_imagePreviews.TryGet(attachment.FileId, out var cached))
        {
            return cached;
        }

        lock (_stateLock)
        {
            // A load that failed or was evicted backs off instead of retrying on
            // every render.
            if (_imageLoadBackoff.TryGetValue(attachment.FileId, out var retryAfter)
                && retryAfter > DateTimeOffset.UtcNow)
            {
                return null;
            }

            _imageLoadBackoff.Remove(attachment.FileId);
            // The in-flight set allows one download per file id; while it runs, every call returns
            // null.
            if (!_imageLoadsInFlight.Add(attachment.FileId))
            {
                return null;
            }
        }

        // The download is started without awaiting; the caller renders a placeholder and redraws
        // when StateChanged fires.
        _ = LoadImagePreviewAsync(attachment.FileId);
        return null;
    }

    private async Task LoadImagePreviewAsync(string fileId)
    {
        var loaded = false;
        // InlineImageGate caps how many preview downloads run at once across the service.
        await InlineImageGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var (data, contentType) = await _apiClient.DownloadFileAsync(fileId).ConfigureAwait(false);
            // The preview is stored as a data: URI with the server's content type and base64 of
            // the bytes.
            _imagePreviews.Add(fileId, "data:" + contentType + ";base64," + Convert.ToBase64String(data));
            loaded = true;
        }
        catch (Exception)
        {
            // The attachment row still shows filename + a working Open button;
            // only the inline thumbnail is unavailable. The backoff below keeps
            // the UI from hammering the same missing file.
        }
        finally
        {
            // The gate is released before _stateLock is taken, so the two are never held together
            // here.
            InlineImageGate.Release();
            lock (_stateLock)
            {
                _imageLoadsInFlight.Remove(fileId);
                if (!loaded)
                {
                    // A failed download blocks retries for ImageRefetchBackoff; GetImagePreview
                    // removes the entry once that time passes.
                    _imageLoadBackoff[fileId] = DateTimeOffset.UtcNow + ImageRefetchBackoff;
                }
            }
        }

        if (loaded)
        {
            // Message previews read the image cache while rendering. Signal only
            // after a successful entry so retries never thrash every message.
            NotifyStateChanged();
        }
    }

    private void OnImagePreviewEvicted(string fileId)
    {
        lock (_stateLock)
        {
            // Bound the failure-backoff map, dropping entries whose backoff
            // has expired.
            if (_imageLoadBackoff.Count > 192)
            {
                var now = DateTimeOffset.UtcNow;
                foreach (var key in _imageLoadBackoff
                    .Where(pair => pair.Value <= now)
                    .Select(pair => pair.Key)
                    .ToArray())
                {
                    _imageLoadBackoff.Remove(key);
                }
            }

            // An evicted preview also gets a backoff, so the next render does not download it
            // again at once.
            _imageLoadBackoff[fileId] = DateTimeOffset.UtcNow + ImageRefetchBackoff;
        }
    }

    /// <summary>
    /// Downloads an attachment, stores it in the app cache and asks the
    /// platform to open it.
    /// </summary>
    public async ValueTask OpenAttachmentAsync(ChatMessageViewModel message, CancellationToken cancellationToken = default)
    {
        var attachment = message.Attachment;
        if (attachment is null)
        {
            return;
        }

        try
        {
            var cache = Path.GetFullPath(Path.Combine(FileSystem.CacheDirectory, AttachmentCacheFolder));
            // Example: a file id of "../x" resolves to a sibling of the cache folder, fails the
            // prefix check and ends up in ErrorMessage.
            var directory = Path.GetFullPath(Path.Combine(cache, attachment.FileId));
            // The sender names the file id, so its folder must stay inside the attachment cache.
            if (!directory.StartsWith(cache + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The file id is not a plain name.");
            }

            Directory.CreateDirectory(directory);
            // Path.GetFileName strips any directory parts from the sender's file name; a blank
            // name becomes "file".
            var fileName = string.IsNullOrWhiteSpace(attachment.FileName) ? "file" : Path.GetFileName(attachment.FileName);
            var path = Path.Combine(directory, fileName);
            // A file already in the cache is opened without downloading it again.
            if (!File.Exists(path))
            {
                var (data, _) = await _apiClient.DownloadFileAsync(attachment.FileId, cancellationToken).ConfigureAwait(false);
                await File.WriteAllBytesAsync(path, data, cancellationToken).ConfigureAwait(false);
            }

            await Launcher.Default.OpenAsync(new OpenFileRequest(fileName, new ReadOnlyFile(path, attachment.ContentType)));
        }
        catch (Exception ex)
        {
            // Every failure, including the path check and cancellation, is shown through
            // ErrorMessage instead of being thrown.
            ErrorMessage = $"Could not open {attachment.FileName}. {ex.Message}";
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// The route quality currently available to the local device.
    /// </summary>
    public MessageRoute ConnectionRoute
    {
        get
        {
            // Without a running client the route is classified as the websocket route.
            var transports = _client?.Messaging.Transports;
            if (transports is null)
            {
                return ClassifyRoute("websocket");
            }

            // A started transport that can reach the server is preferred, then any started one,
            // then the websocket name.
            var connected = transports.FirstOrDefault(transport => transport.Capabilities.CanReachServer
                && transport.State == TransportState.Started)
                ?? transports.FirstOrDefault(transport => transport.State == TransportState.Started);
            return ClassifyRoute(connected?.Name ?? "websocket");
        }
    }

    private MessageRoute ClassifyRoute(string sourceTransport)
    {
        // A null name becomes empty and falls through to Unknown; checks are case-insensitive
        // substrings in a fixed order.
        var transport = sourceTransport?.ToLowerInvariant() ?? string.Empty;
        if (transport.Contains("ble") || transport.Contains("bluetooth") || transport.Contains("mesh"))
        {
            return MessageRoute.Mesh;
        }

        // The LAN transport ("lan-p2p") is a LAN route.
        if (transport.Contains("lan") || transport.Contains("local"))
        {
            return MessageRoute.Lan;
        }

        if (transport.Contains("p2p") || transport.Contains("peer") || transport.Contains("wifi-direct"))
        {
            return MessageRoute.PeerToPeer;
        }

        if (transport.Contains("store") || transport.Contains("relay"))
        {
            return MessageRoute.StoreAndForward;
        }

        if (transport.Contains("socket") || transport.Contains("http") || transport.Contains("server"))
        {
            // A server URL on a private network travels a LAN; anything else
            // traverses the public internet.
            return IsServerOnLocalNetwork() ? MessageRoute.Lan : MessageRoute.Wan;
        }

        return MessageRoute.Unknown;
    }

    private bool IsServerOnLocalNetwork()
    {
        // An unparsable or relative server URL counts as not local, so websocket traffic is then
        // reported as WAN.
        return Uri.TryCreate(ServerBaseUrl, UriKind.Absolute, out var uri) && IsPrivateHost(uri);
    }

    private static bool IsPrivateHost(Uri uri)
    {
        // Loopback hosts and .local names count as private before any address parsing.
        if (uri.IsLoopback || uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!IPAddress.TryParse(uri.Host, out var address))
        {
            return false;
        }

        if (address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal)
        {
            return true;
        }

        // Only four-byte IPv4 addresses reach the range checks; other IPv6 addresses are treated
        // as public.
        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4)
        {
            return false;
        }

        return
            // 10.0.0.0/8 private.
            bytes[0] == 10
            // 172.16.0.0/12 private.
            || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            // 192.168.0.0/16 private.
            || (bytes[0] == 192 && bytes[1] == 168)
            // 169.254.0.0/16 link-local.
            || (bytes[0] == 169 && bytes[1] == 254);
    }
    private LorrirexUser ResolveSender(MessageEnvelope envelope)
    {
        // The user-id header is tried first, then the sender id; an unknown sender gets a
        // synthesized user named by display name or id.
        if (envelope.Headers.TryGetValue("lorrirex.sender.user-id", out var userId)
            && _usersById.TryGetValue(userId, out var user))
        {
            return user;
        }

        if (_usersById.TryGetValue(envelope.Sender.Id, out user))
        {
            return user;
        }

        return LorrirexUser.Create(envelope.Sender.DisplayName ?? envelope.Sender.Id, userId: envelope.Sender.Id);
    }

    private static bool IsTombstoned(MessageEnvelope envelope)
    {
        // Only the value "true", in any casing, marks a message deleted.
        return envelope.Headers.TryGetValue("lorrirex.message.deleted", out var value)
            && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses the edit timestamp carried in the envelope headers.
    /// </summary>
    private static DateTimeOffset? ReadEditedAt(MessageEnvelope envelope)
    {
        // Parsed with invariant culture and round-trip kind; a missing or unparsable value gives
        // null, so no edit is applied.
        return envelope.Headers.TryGetValue("lorrirex.message.edited-at", out var value)
            && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var editedAt)
            ? editedAt
            : null;
    }

    private static T? TryGetJsonPayload<T>(MessageEnvelope envelope) where T : class
    {
        try
        {
            // Only JSON errors become null; other exceptions from the payload read propagate.
            return envelope.GetJsonPayload<T>(WebJsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void NotifyStateChanged() => StateChanged?.Invoke();

    private static string ResolveAvatarClass(string key)
    {
        string[] palette = ["bg-cyan-500", "bg-indigo-500", "bg-emerald-500", "bg-amber-500", "bg-rose-500", "bg-violet-500"];
        var hash = 0;
        foreach (var character in key)
        {
            // The hash may overflow and wrap, since the default context is unchecked; the mask
            // below clears the sign bit before the modulo.
            hash = hash * 31 + character;
        }

        // Example: key "a" hashes to 97, and 97 % 6 = 1 selects "bg-indigo-500"; key "ab" gives
        // 97*31+98 = 3105, and 3105 % 6 = 3 selects "bg-amber-500".
        return palette[(hash & int.MaxValue) % palette.Length];
    }

    private static string CallEventLabel(CallEventNotice notice)
    {
        var callKind = notice.Video ? "video call" : "call";
        // Unknown kinds and an ended call without a duration fall back to plain labels.
        return notice.Kind switch
        {
            "missed" => "Missed " + callKind,
            "rejected" => "Declined " + callKind,
            "ended" => notice.DurationSeconds is { } seconds
                ? "Call ended · " + FormatDuration(seconds)
                : "Call ended",
            _ => "Call"
        };
    }

    private static string FormatDuration(int totalSeconds)
    {
        // Negative durations are clamped. Example: 125 gives "2m 5s", 45 gives "45s" and -3 gives
        // "0s".
        if (totalSeconds < 0)
        {
            totalSeconds = 0;
        }

        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;
        return minutes > 0 ? $"{minutes}m {seconds}s" : $"{seconds}s";
    }

    public string? GetUserAvatar(string userId)
    {
        if (string.IsNullOrEmpty(userId))
        {
            return null;
        }

        string version;
        lock (_stateLock)
        {
            if (!_usersById.TryGetValue(userId, out var user))
            {
                return null;
            }

            // An inline avatar wins, and no fetch is made.
            if (user.AvatarBase64 is { } inline)
            {
                return inline;
            }

            // No version means nothing to fetch; a version already requested is not fetched again,
            // but a new version is.
            if (user.AvatarVersion is not { } requestedVersion
                || (_avatarFetches.TryGetValue(userId, out var fetchedVersion) && fetchedVersion == requestedVersion))
            {
                return null;
            }

            // A device that is not connected can never resolve a server avatar;
            // do not request one until the connection is live.
            if (!IsServerConnected)
            {
                return null;
            }

            // The version is recorded before the fetch starts, so repeated renders for the same
            // version skip it. The fetch runs outside the lock and the caller gets null until it
            // finishes.
            version = requestedVersion;
            _avatarFetches[userId] = version;
        }

        FetchAvatarAsync(userId, version);
        return null;
    }
}
