using System.Text.Json;

using Microsoft.Maui.ApplicationModel;

namespace Lorrirex.Client.Services;

public sealed partial class LorrirexChatService : IAsyncDisposable
{
    /// <summary>
    /// Blocks <paramref name="userId"/> and applies the server's answer locally.
    /// </summary>
    public ValueTask<bool> BlockContactAsync(string userId, CancellationToken cancellationToken = default) =>
        RunApiAsync(async () =>
        {
            LorrirexContactEntry entry = await _apiClient.BlockContactAsync(userId, cancellationToken).ConfigureAwait(false);
            ApplyContactChange(userId, entry);
            return true;
        }, "Blocking failed.", false, true);

    /// <summary>
    /// Removes <paramref name="userId"/> from the contact list.
    /// </summary>
    public ValueTask<bool> RemoveContactAsync(string userId, CancellationToken cancellationToken = default) =>
        RunApiAsync(async () =>
        {
            await _apiClient.RemoveContactAsync(userId, cancellationToken).ConfigureAwait(false);
            ApplyContactChange(userId, null);
            return true;
        }, "Updating the contact failed.", false, true);

    private void ApplyContactChange(string userId, LorrirexContactEntry? entry)
    {
        lock (_stateLock)
        {
            // The ticket read here is compared against a later bootstrap's ticket; a change
            // stamped at or after that bootstrap's ticket survives it, so a bootstrap issued
            // before this change cannot undo it.
            _liveContactChanges[userId] = (Interlocked.Read(in _bootstrapTicket), entry);
            if (entry is not null)
            {
                // TryAdd keeps an existing user record rather than overwriting it with the one
                // from the contact entry.
                _usersById.TryAdd(entry.User.Id, entry.User);
            }
            // The changed user is always removed first, so a re-add replaces the old row instead
            // of duplicating it, and the updated entry lands at the front.
            LorrirexContactEntry[] rest = [.. Contacts.Where(contact => !string.Equals(contact.User.Id, userId, StringComparison.Ordinal))];
            Contacts = entry is null ? rest : [entry, .. rest];

            EndpointAddress directAddress = new(userId, EndpointKind.User);
            // Online tracking for the user is dropped only when they are no longer an accepted
            // contact and share no conversation as an active participant; either link alone keeps
            // their presence.
            if ((entry is null || entry.State != LorrirexContactState.Accepted)
                && !Conversations.Any(conversation => conversation.HasActiveParticipant(directAddress)))
            {
                _onlineUserIds.Remove(userId);
            }
        }
    }

    /// <summary>
    /// Takes the contact list of a bootstrap issued at <paramref name="ticket"/>,
    /// keeping local changes that the bootstrap does not reflect yet.
    /// </summary>
    private void ApplyBootstrapContacts(IReadOnlyList<LorrirexContactEntry> contacts, long ticket)
    {
        lock (_stateLock)
        {
            // Only changes stamped strictly before the bootstrap's ticket are dropped, because
            // that bootstrap already reflects them. With ticket 7, a change stamped 6 is removed
            // and one stamped 7 is kept.
            foreach (string userId in _liveContactChanges
                .Where(pair => ticket > pair.Value.Ticket)
                .Select(pair => pair.Key)
                .ToArray())
            {
                _liveContactChanges.Remove(userId);
            }
            // Surviving live changes win over the bootstrap: added or updated entries go first,
            // removals (null entries) stay out, and bootstrap rows for any changed user are
            // skipped so no user appears twice.
            Contacts = _liveContactChanges.Count == 0
                ? contacts
                : _liveContactChanges.Values
                    .Where(change => change.Entry is not null)
                    .Select(change => change.Entry!)
                    .Concat(contacts.Where(contact => !_liveContactChanges.ContainsKey(contact.User.Id)))
                    .ToArray();
        }
    }

    /// <summary>
    /// The other active user of a direct conversation, or <see langword="null"/>.
    /// </summary>
    public ConversationParticipant? DirectPeer(Conversation? conversation)
    {
        if (conversation is not null && CurrentUser is { } me)
        {
            return conversation.Participants.FirstOrDefault(participant =>
                participant.Status == ConversationParticipantStatus.Active
                && participant.Endpoint.Kind == EndpointKind.User
                && !participant.Endpoint.IsSameEndpoint(me.Address));
        }
        return null;
    }

    /// <summary>
    /// Display name for a mentioned user name; group mentions are returned as they are.
    /// </summary>
    public string? ResolveMentionName(string? handle)
    {
        if (string.IsNullOrWhiteSpace(handle))
        {
            return null;
        }
        if (handle is "all" or "channel" or "here" or "everyone")
        {
            return handle;
        }
        lock (_stateLock)
        {
            return _usersById.Values
                .FirstOrDefault(user => string.Equals(user.UserName, handle, StringComparison.OrdinalIgnoreCase))
                ?.DisplayName;
        }
    }

    public event Action<MessageNotice>? MessageArrived;

    public event Action<CallNotice>? IncomingCall;

    public int UnreadTotal
    {
        get
        {
            lock (_stateLock)
            {
                return _unreadCounts.Values.Sum();
            }
        }
    }

    /// <summary>This account's other signed-in devices.</summary>
    public ValueTask<IReadOnlyList<LorrirexSessionInfo>> ListSessionsAsync(CancellationToken cancellationToken = default) =>
        RunApiAsync(() => _apiClient.ListSessionsAsync(cancellationToken), "Could not load your devices.", [], false);

    /// <summary>Signs one specific session out (another of the account's own devices).</summary>
    public ValueTask<bool> RevokeSessionAsync(string sessionId, CancellationToken cancellationToken = default) =>
        RunApiAsync(() => _apiClient.RevokeSessionAsync(sessionId, cancellationToken), "Could not sign that device out.", false, true);

    /// <summary>Signs all other sessions out; returns how many were revoked.</summary>
    public ValueTask<int?> RevokeOtherSessionsAsync(CancellationToken cancellationToken = default) =>
        RunApiAsync<int?>(async () =>
        {
            LorrirexRevokedSessionsResponse response = await _apiClient.RevokeAllSessionsAsync(cancellationToken).ConfigureAwait(false);
            return response.Revoked.Count;
        }, "Could not sign the other devices out.", null, true);

    /// <summary>
    /// Sets another user's status as a server admin and refreshes this
    /// client's own copy of the user's profile right away.
    /// </summary>
    public async ValueTask<LorrirexAdminStatusResponse> AdminSetUserStatusAsync(string userId, UserStatus status, CancellationToken cancellationToken = default)
    {
        // The profile is refreshed from the server's response, so the local copy shows the new
        // status without waiting for a sync.
        LorrirexAdminStatusResponse result = await WithAuthRetryAsync(() => _apiClient.AdminSetUserStatusAsync(userId, status, cancellationToken)).ConfigureAwait(false);
        await ApplyUpdatedUserAsync(result.User, cancellationToken).ConfigureAwait(false);
        NotifyStateChanged();
        return result;
    }

    /// <summary>
    /// Installs a new password for another user as a server admin. Returns
    /// how many sessions were revoked.
    /// </summary>
    public async ValueTask<int> AdminResetPasswordAsync(string userId, string newPassword, CancellationToken cancellationToken = default)
    {
        LorrirexRevokedSessionsResponse result = await WithAuthRetryAsync(() => _apiClient.AdminResetPasswordAsync(userId, newPassword, cancellationToken)).ConfigureAwait(false);
        return result.Revoked.Count;
    }

    /// <summary>Clears another user's account lockout, as a server admin.</summary>
    public ValueTask AdminUnlockAsync(string userId, CancellationToken cancellationToken = default) =>
        WithAuthRetryAsync(() => _apiClient.AdminUnlockAsync(userId, cancellationToken));

    /// <summary>Sends a plain-text message to the active conversation.</summary>
    public async ValueTask SendMessageAsync(string text, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        string? conversationId = ActiveConversationId;
        if (conversationId is null)
        {
            // An existing error is kept rather than replaced by this hint.
            if (ErrorMessage is null)
            {
                ErrorMessage = "Select a conversation first.";
            }
            NotifyStateChanged();
            return;
        }
        // The reply target is cleared before the send is awaited, so the next message does not
        // also reply to the same one even if this send fails.
        string? previousMessageId = ReplyTarget?.MessageId;
        ReplyTarget = null;
        await SendOptimisticAsync(
            conversationId,
            "text/plain",
            System.Text.Encoding.UTF8.GetBytes(text.Trim()),
            PayloadEncoding.Utf8Text,
            "text",
            previousMessageId,
            "Send failed.",
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shows a message in the timeline immediately, then sends it. A send
    /// that finds no transport stays queued. Returns <see langword="false"/>
    /// when the message could not be created.
    /// </summary>
    private async ValueTask<bool> SendOptimisticAsync(
        string conversationId,
        string payloadType,
        byte[] payload,
        PayloadEncoding payloadEncoding,
        string clientMessageType,
        string? previousMessageId,
        string? failurePrefix,
        CancellationToken cancellationToken)
    {
        MessageEnvelope? envelope = null;
        try
        {
            LorrirexClient? client = _client;
            if (client is null)
            {
                // Not logged in yet: queue the send until the client is ready.
                return await QueueBeforeClientAsync(
                    conversationId,
                    payloadType,
                    payload,
                    payloadEncoding,
                    clientMessageType,
                    previousMessageId,
                    cancellationToken).ConfigureAwait(false);
            }
            envelope = await client.CreateEnvelopeAsync(
                conversationId,
                payloadType,
                payload,
                payloadEncoding,
                priority: MessagePriority.Normal,
                previousMessageId: previousMessageId,
                additionalHeaders: new Dictionary<string, string>(StringComparer.Ordinal) { ["lorrirex.client.message-type"] = clientMessageType },
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // The message is shown as Sending before any network work, so it appears in the
            // timeline at once even if the send later ends up queued.
            AddOrUpdateMessage(envelope, null, "local", DeliveryStatus.Sending);
            NotifyStateChanged();

            DeliveryStatus status;
            try
            {
                await EnsureOfflineSendPathAsync().ConfigureAwait(false);
                await client.Messaging.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
                status = DeliveryStatus.Submitted;
            }
            catch (NoTransportAvailableException)
            {
                status = DeliveryStatus.Queued;
            }
            catch (Exception exception) when (
                exception is HttpRequestException or TaskCanceledException or System.Net.WebSockets.WebSocketException or InvalidOperationException)
            {
                status = DeliveryStatus.Queued;
            }
            // Advance rather than set, so a Delivered or Read already applied by an earlier
            // receipt is not pulled back to Sent or Queued by this completion.
            AdvanceViewModelStatus(envelope.MessageId, status);
            // A successful send clears the shared error slot only for callers that report their
            // own failures; a null prefix means this caller does not own the error slot.
            if (status == DeliveryStatus.Submitted && failurePrefix is not null)
            {
                ErrorMessage = null;
            }
            return true;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or System.Net.WebSockets.WebSocketException
            or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or JsonException)
        {
            if (failurePrefix is not null)
            {
                ErrorMessage = failurePrefix + " " + exception.Message;
            }
            return false;
        }
        finally
        {
            // Runs on every path, including the early return through QueueBeforeClientAsync, so
            // the UI always refreshes.
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// Accepts a send before the client is ready: stores it, shows it as
    /// <see cref="DeliveryStatus.Queued"/> right away and drains it in the
    /// background once the client exists.
    /// </summary>
    private async ValueTask<bool> QueueBeforeClientAsync(
        string conversationId,
        string payloadType,
        byte[] payload,
        PayloadEncoding payloadEncoding,
        string clientMessageType,
        string? previousMessageId,
        CancellationToken cancellationToken)
    {
        LorrirexUser? me = CurrentUser;
        Conversation? conversation = Conversations.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, conversationId, StringComparison.Ordinal));
        // Queuing needs an authenticated user and a known conversation to fill in the sender and
        // recipient; otherwise the send is refused with a retry hint, without replacing an error
        // already shown.
        if (!IsAuthenticated || me is null || conversation is null)
        {
            ErrorMessage ??= "Lorrirex is still connecting. Try again in a moment.";
            return false;
        }
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["lorrirex.conversation.kind"] = conversation.Kind.ToString(),
            ["lorrirex.sender.user-id"] = me.Id,
            ["lorrirex.client.message-type"] = clientMessageType,
        };
        if (_deviceId is not null)
        {
            metadata["lorrirex.sender.device-id"] = _deviceId;
        }
        MessageEnvelope envelope = MessageEnvelope.Create(
            conversation.Id,
            me.Address,
            ResolveRecipient(conversation, me.Address),
            payloadType,
            payload,
            previousMessageId: previousMessageId,
            payloadEncoding: payloadEncoding,
            headers: metadata);
        // The envelope is stored as Queued before it is listed for draining, so a drain never
        // looks up a message that has not been saved.
        await _messageStore.SaveAsync(
            new StoredMessage { Envelope = envelope, Direction = MessageDirection.Outgoing, Status = DeliveryStatus.Queued },
            cancellationToken).ConfigureAwait(false);
        lock (_stateLock)
        {
            _preClientQueue.Add(envelope.MessageId);
        }
        AddOrUpdateMessage(envelope, null, "local", DeliveryStatus.Queued);
        // Drain now if login finished in the meantime.
        if (_client is { } client && _protector is { } protector)
        {
            _ = FlushPreClientQueueAsync(client, protector);
        }
        return true;
    }

    private static MessageRecipient ResolveRecipient(Conversation conversation, EndpointAddress me) =>
        conversation.Kind switch
        {
            ConversationKind.Direct => conversation.Participants
                .Where(participant => participant.Status == ConversationParticipantStatus.Active)
                .Select(participant => participant.Endpoint)
                .FirstOrDefault(endpoint => !endpoint.IsSameEndpoint(me)) is { Kind: EndpointKind.Device } peerDevice
                    ? MessageRecipient.Device(peerDevice.Id)
                    : MessageRecipient.User((conversation.Participants
                        .Where(participant => participant.Status == ConversationParticipantStatus.Active)
                        .Select(participant => participant.Endpoint)
                        .FirstOrDefault(endpoint => !endpoint.IsSameEndpoint(me)) ?? me).Id),
            ConversationKind.Channel => MessageRecipient.Channel(conversation.Id),
            ConversationKind.Broadcast => MessageRecipient.Broadcast(conversation.Id),
            _ => MessageRecipient.Group(conversation.Id)
        };

    private void SetViewModelStatus(string messageId, DeliveryStatus status)
    {
        lock (_stateLock)
        {
            if (_timeline.TryGet(messageId, out ChatMessageViewModel viewModel))
            {
                viewModel.Status = status;
            }
        }
    }

    /// <summary>
    /// Moves a message's status forward only, so a late completion can never
    /// pull the indicator backwards.
    /// </summary>
    private bool AdvanceViewModelStatus(string messageId, DeliveryStatus status)
    {
        lock (_stateLock)
        {
            // A message missing from the timeline, or a status that ranks equal or lower, leaves
            // the view model unchanged and returns false.
            if (!_timeline.TryGet(messageId, out ChatMessageViewModel viewModel) || StatusRank(status) <= StatusRank(viewModel.Status))
            {
                return false;
            }
            viewModel.Status = status;
            return true;
        }
    }

    /// <summary>
    /// Rank used by AdvanceViewModelStatus. Queued (a scheduled retry too), Failed and Pending share rank
    /// 1, so moving among them is not an advance; Delivered and Read share rank 3. Unlisted values
    /// rank 0 like Sending, and null ranks below everything.
    /// </summary>
    private static int StatusRank(DeliveryStatus? status) => status switch
    {
        null => -1,
        DeliveryStatus.Sending => 0,
        DeliveryStatus.Queued or DeliveryStatus.Failed or DeliveryStatus.Pending => 1,
        DeliveryStatus.Submitted => 2,
        DeliveryStatus.Delivered or DeliveryStatus.Read => 3,
        DeliveryStatus.Acknowledged => 4,
        _ => 0
    };

    private async ValueTask SafeUpdateStoredStatusAsync(string messageId, DeliveryStatus status, CancellationToken cancellationToken)
    {
        try
        {
            await _messageStore.UpdateStatusAsync(messageId, status, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
        }
    }

    private async ValueTask ClearServerSyncFlagAsync(string messageId, CancellationToken cancellationToken)
    {
        if (_messageStore is not ISyncableMessageStore store)
        {
            return;
        }
        try
        {
            await store.SetNeedsServerSyncAsync(messageId, false, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Uploads <paramref name="content"/> via <see cref="LorrirexApiClient.UploadFileAsync"/>,
    /// then sends a file message referring to it to the active conversation.
    /// </summary>
    public async ValueTask SendFileAsync(Stream content, string fileName, string contentType, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        string? conversationId = ActiveConversationId;
        if (conversationId is null)
        {
            if (ErrorMessage is null)
            {
                ErrorMessage = "Select a conversation first.";
            }
            NotifyStateChanged();
            return;
        }
        LorrirexFileInfo? file = await RunApiAsync<LorrirexFileInfo?>(async () =>
        {
            // Rewinds a seekable stream so a stream that has already been read is uploaded from
            // the start; a non-seekable stream is sent from its current position.
            if (content.CanSeek)
            {
                content.Position = 0;
            }
            return await _apiClient.UploadFileAsync(content, fileName, contentType, cancellationToken).ConfigureAwait(false);
        }, "File send failed.", null, false).ConfigureAwait(false);
        // A failed upload returns null and has already set the error, so no file message is sent.
        if (file is null)
        {
            return;
        }

        FileAttachment attachment = new(file.FileId, file.FileName, file.ContentType, file.Size);
        await SendOptimisticAsync(
            conversationId,
            "application/vnd.lorrirex.file+json",
            JsonSerializer.SerializeToUtf8Bytes(attachment, WebJsonOptions),
            PayloadEncoding.Utf8Json,
            "file",
            null,
            "File send failed.",
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Surfaces a client-side failure that never became a message in the
    /// same header error slot <see cref="SendMessageAsync"/>/<see cref="SendFileAsync"/>
    /// use for their own failures.
    /// </summary>
    public void ReportClientError(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }
        ErrorMessage = message;
        NotifyStateChanged();
    }

    /// <summary>
    /// Clears the shared header error slot — see <see cref="ReportClientError"/>.
    /// </summary>
    public void ClearError()
    {
        if (ErrorMessage is null)
        {
            return;
        }
        ErrorMessage = null;
        NotifyStateChanged();
    }

    /// <summary>
    /// Signals typing in the active conversation, throttled to at most one
    /// send per <see cref="TypingSendThrottle"/>. A send failure is
    /// intentionally swallowed: a missed typing indication isn't worth
    /// surfacing as an error.
    /// </summary>
    public async ValueTask SendTypingAsync(CancellationToken cancellationToken = default)
    {
        string? conversationId = ActiveConversationId;
        if (_client is null || conversationId is null)
        {
            return;
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Throttle window: with a throttle of 3 seconds, a call 2 seconds after the last send is
        // dropped. The timestamp is set before the send, so a failed send still starts the window.
        if (now - _lastTypingSentAt < TypingSendThrottle)
        {
            return;
        }
        _lastTypingSentAt = now;
        try
        {
            await _client.SendTypingAsync(conversationId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Best-effort by design (see summary).
        }
    }

    /// <summary>True while a location share is running.</summary>
    public bool IsSharingLocation => _locationShareConversationId is not null;

    /// <summary>Conversation a running share targets, or <see langword="null"/>.</summary>
    public string? LocationSharingConversationId => _locationShareConversationId;

    /// <summary>When the running share ends.</summary>
    public DateTimeOffset LocationSharingUntil => _locationShareUntil;

    /// <summary>True when the LAN connection's directory has a Reachable
    /// route for the user — a presence hint, never a routing decision.</summary>
    public bool IsUserDirectlyReachable(string userId) =>
        _lanTransport?.IsUserReachable(userId) ?? false;

    public IReadOnlyList<MemberLocation> GetLiveLocations(string conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return [];
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        lock (_stateLock)
        {
            if (!_liveLocations.TryGetValue(conversationId, out Dictionary<string, MemberLocation>? members) || members.Count == 0)
            {
                return [];
            }
            // Lazy expiry.
            foreach (string key in members
                .Where(pair => pair.Value.Expired(now))
                .Select(pair => pair.Key)
                .ToArray())
            {
                members.Remove(key);
            }
            return members.Values.OrderByDescending(location => location.ReportedAt).ToArray();
        }
    }

    /// <summary>Requests location permission (no-op if already granted).</summary>
    public async ValueTask<bool> EnsureLocationPermissionAsync()
    {
        try
        {
            return await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Checks first, so the permission prompt appears only when the permission is not
                // already granted. Any exception counts as not granted.
                // The request must stay on the main thread, so this await resumes there.
                PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                if (status == PermissionStatus.Granted)
                {
                    return status;
                }
                return await Permissions.RequestAsync<Permissions.LocationWhenInUse>().ConfigureAwait(false);
            }).ConfigureAwait(false) == PermissionStatus.Granted;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Starts foreground-only live sharing into <paramref name="conversationId"/>
    /// for <paramref name="duration"/>. A timer composes the current fix on
    /// every tick.
    /// </summary>
    public async ValueTask<bool> StartLocationSharingAsync(string conversationId, TimeSpan duration, CancellationToken cancellationToken = default)
    {
        if (_client is null || string.IsNullOrWhiteSpace(conversationId))
        {
            return false;
        }
        if (!await EnsureLocationPermissionAsync().ConfigureAwait(false))
        {
            ErrorMessage = "Location permission is required to share your position.";
            NotifyStateChanged();
            return false;
        }

        // Any running share is stopped first, so only one timer exists and the new conversation
        // replaces the old one.
        StopLocationSharingCore();

        _locationShareConversationId = conversationId;
        _locationShareUntil = DateTimeOffset.UtcNow.Add(duration);
        // Clearing the last fix and send time makes the first tick send right away instead of
        // being held back by the previous share's state.
        _lastSentFix = null;
        _lastLocationSentAt = DateTimeOffset.MinValue;

        lock (_timerLock)
        {
            // A due time of zero runs the first tick at once. Each tick's task is discarded, so
            // ticks can overlap if one runs longer than the interval.
            _locationShareTimer = new System.Threading.Timer(
                _ => _ = LocationShareTickAsync(),
                null,
                TimeSpan.Zero,
                LocationShareTickInterval);
        }

        NotifyStateChanged();
        return true;
    }

    /// <summary>Stops live sharing.</summary>
    public void StopLocationSharing()
    {
        // Receivers keep a location until its SharingUntil, so the last fix goes out once more,
        // sharing until now. Best effort, like the ticks.
        if (_client is { } client && _locationShareConversationId is { } conversationId && CurrentUser is { } me && _lastSentFix is { } fix)
        {
            var now = DateTimeOffset.UtcNow;
            _ = client.SendLocationAsync(new LocationNotice(conversationId, me.Id, fix.Latitude, fix.Longitude, fix.Accuracy ?? 0, now, now)).AsTask();
        }
        StopLocationSharingCore();
        NotifyStateChanged();
    }

    private void StopLocationSharingCore()
    {
        lock (_timerLock)
        {
            _locationShareTimer?.Dispose();
            _locationShareTimer = null;
        }
        // Cleared after the timer is disposed. IsSharingLocation reads this field, so sharing
        // reads as stopped once the timer is gone.
        _locationShareConversationId = null;
    }
}
