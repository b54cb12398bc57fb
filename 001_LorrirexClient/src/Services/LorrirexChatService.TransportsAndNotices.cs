/*
 * Handles session teardown, switching to LAN and mesh fallback transports, and the handlers that
 * fold incoming receipts, resends, call changes, RTC signals and read, presence, typing, edit and
 * delete notices into the chat state. Handlers change the shared collections under _stateLock,
 * leave the lock, and only then call NotifyStateChanged or start store writes. Fallback activation
 * runs either at once or through a single one-shot timer guarded by _timerLock. A session epoch
 * stops an activation that finishes after sign-out from keeping its transports running.
 * Message-store writes are best-effort: SqliteException and InvalidOperationException are
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;

namespace Lorrirex.Client.Services;

/// <summary>
/// Owns network connectivity, identity and chat state.
/// </summary>
public sealed partial class LorrirexChatService : IAsyncDisposable
{
    /// <summary>
    /// Clears every piece of in-memory chat state. Takes the state lock.
    /// Allocates no new collections, so the state's comparers stay as in a
    /// fresh instance.
    /// </summary>
    private void ResetLocalState()
    {
        // Every guarded collection is cleared under one lock, so a reader holding _stateLock never
        // sees some collections emptied and others still filled.
        lock (_stateLock)
        {
            _usersById.Clear();
            _timeline.Clear();
            _unreadCounts.Clear();
            _onlineUserIds.Clear();
            _typingByConversation.Clear();
            _lastMarkedReadByConversation.Clear();
            _readStates.Clear();
            _isLoadingOlder.Clear();
            _historyExhausted.Clear();
            _hydratedConversations.Clear();
            _historyGaps.Clear();
            _callConnectedAt.Clear();
            _emittedCallEvents.Clear();
            _liveLocations.Clear();
            _imageLoadsInFlight.Clear();
            _imageLoadBackoff.Clear();
            _preClientQueue.Clear();
            _liveContactChanges.Clear();
            _avatarFetches.Clear();
            _polledPresence.Clear();
            _presenceWanted.Clear();
        }

        _imagePreviews.Clear();

        // Every remaining field is non-guarded volatile state.
        _activeConversationId = null;
        CurrentUser = null;
        IsCurrentUserAdmin = false;
        // Capabilities and DiscoveryMode go back to defaults rather than null, so code that reads
        // them after a reset still gets a usable value.
        Capabilities = LorrirexClientCapabilities.Default;
        DiscoveryMode = LorrirexDiscoveryMode.Directory;
        Contacts = Array.Empty<LorrirexContactEntry>();
        _deviceId = null;
        Users = Array.Empty<LorrirexUser>();
        Conversations = Array.Empty<Conversation>();
        IceServers = Array.Empty<IceServerConfig>();
        ReplyTarget = null;
        ActiveCall = null;
    }

    /// <summary>
    /// Closes the local stores and returns the store fields to their
    /// pre-hydration state.
    /// </summary>
    private void CloseLocalStores()
    {
        // ClientStoreFactory is closed only while a database is held.
        if (_database is not null)
        {
            ClientStoreFactory.Close();
        }

        // The cursor is flushed before its reference is dropped, so its last value is written out
        // first.
        _resumeCursor?.Flush();
        CloseSyncCursors();
        _resumeCursor = null;
        _database = null;
        _sqliteMessageStore = null;
        _databasePath = null;
        // The stores are replaced with fresh in-memory instances rather than nulled, so later
        // reads and writes still have a store to use. The message store is built with
        // serverRevisions: true.
        _conversationStore = new InMemoryConversationStore();
        _messageStore = new InMemoryMessageStore(serverRevisions: true);
        _userStore = new InMemoryUserStore();
    }

    /// <summary>
    /// Returns the revision to resume from: the saved cursor capped at the store's newest revision.
    /// For example, head 120 with saved 150 gives 120, and head 120 with no saved cursor gives 120.
    /// An empty store, or a store that throws, gives 0.
    /// </summary>
    private async ValueTask<long> SafeGetResumeCursorAsync(CancellationToken cancellationToken)
    {
        try
        {
            var storeHead = await _messageStore.GetLatestRevisionAsync(cancellationToken)
                .ConfigureAwait(false);
            // With an empty store the saved cursor is ignored even when it is nonzero, so resuming
            // never starts past data that isn't held locally.
            if (storeHead == 0)
                return 0;

            var stored = _resumeCursor?.Load();
            return Math.Min(stored ?? storeHead, storeHead);
        }
        catch (SqliteException)
        {
            // A storage failure is treated like an empty store, so resumption starts from 0.
            return 0;
        }
        catch (InvalidOperationException)
        {
            return 0;
        }
    }

    private void MarkViewModelFailed(string messageId)
    {
        SetViewModelStatus(messageId, DeliveryStatus.Failed);
    }

    // --- transport fallback / mesh wiring ---

    private void OnTransportStateChanged(object? sender, TransportStateChangedEventArgs args)
    {
        // Track the server transport's own state here to drive
        // availability-driven fallback activation.
        //
        // Only a server transport belongs here: the mesh must never steer
        // the server session, and a dying LAN relay must never reset it.
        if (sender is IMessageTransport { Capabilities.CanReachServer: true })
        {
            // When a server transport starts, any pending fallback timer is cancelled, the
            // fallbacks are torn down, a catch-up window opens and the auth-failure count returns
            // to zero.
            if (args.CurrentState == TransportState.Started)
            {
                CancelFallbackActivation();
                // Fallbacks are torn down on recovery; the next
                // disconnect re-arms them through ScheduleFallbackActivation.
                _ = DeactivateFallbackTransportsAsync();
                // The cast gives null for any server transport other than the WebSocket one, and
                // BeginCatchUp then uses a cursor of 0.
                BeginCatchUp(sender as WebSocketLorrirexMessageTransport);
                // Reaching the server again clears the auth-failure streak.
                Interlocked.Exchange(ref _socketAuthFailures, 0);
            }
            else if (args.CurrentState is TransportState.Stopped or TransportState.Failed)
            {
                // Both Stopped and Failed arm the delayed fallback. The recovery timer is started
                // only for Stopped, and only once the service is initialized.
                ScheduleFallbackActivation(FallbackActivationDelay);
                if (args.CurrentState == TransportState.Stopped && _initialized)
                    EnsureRecoveryTimer();
            }
        }

        // Runs for every transport, LAN and mesh included, so their state changes still reach
        // listeners.
        NotifyStateChanged();
    }

    /// <summary>
    /// Subscribes the platform connectivity monitor once. Best-effort: a
    /// failure leaves the monitor unsubscribed.
    /// </summary>
    private void HookConnectivityMonitor()
    {
        // The flag is set only after the subscription succeeds, so a failed attempt is retried on
        // the next call.
        if (_connectivityHooked)
            return;

        try
        {
            Microsoft.Maui.Networking.Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
            _connectivityHooked = true;
        }
        catch (Exception)
        {
        }
    }

    private void OnConnectivityChanged(object? sender, Microsoft.Maui.Networking.ConnectivityChangedEventArgs args)
    {
        // Every access level other than Internet (None, Local, ConstrainedInternet, Unknown)
        // counts as offline here and activates the fallbacks at once.
        if (args.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
        {
            // No internet: converge without waiting for socket errors.
            ScheduleFallbackActivation(TimeSpan.Zero);
            return;
        }

        // Connectivity restored: recover the server session directly.
        _ = TryRecoverConnectivityAsync();
    }

    /// <summary>
    /// Does nothing when neither fallback exists. A zero or negative delay cancels any pending
    /// timer and activates now. Otherwise it arms one timer, and a call made while a timer is
    /// pending keeps the earlier deadline instead of pushing it back.
    /// </summary>
    private void ScheduleFallbackActivation(TimeSpan delay)
    {
        if (_meshTransport is null && _lanTransport is null)
        {
            return;
        }

        if (delay <= TimeSpan.Zero)
        {
            CancelFallbackActivation();
            _ = ActivateFallbackTransportsAsync();
            return;
        }

        lock (_timerLock)
        {
            if (_fallbackTimer is not null)
            {
                return;
            }

            // The callback disposes its own timer through CancelFallbackActivation before
            // activating, so a later call can arm a new one. The infinite period makes it fire
            // only once.
            _fallbackTimer = new Timer(_ =>
            {
                CancelFallbackActivation();
                _ = ActivateFallbackTransportsAsync();
            }, null, delay, Timeout.InfiniteTimeSpan);
        }
    }

    private void CancelFallbackActivation()
    {
        lock (_timerLock)
        {
            _fallbackTimer?.Dispose();
            _fallbackTimer = null;
        }
    }

    private async Task ActivateFallbackTransportsAsync()
    {
        // Snapshot the transport instances, then re-check after each awaited
        // activation before touching _lanTransport/_meshTransport.
        var lanTransport = _lanTransport;
        var meshTransport = _meshTransport;
        var client = _client;

        // epoch guard: sign-out tears these transports down and clears
        // them. An in-flight activation that resumes afterwards would
        // otherwise re-register itself into the null'd fields; let it
        // deactivate the instances it just spun up instead.
        var epoch = Volatile.Read(ref _sessionEpoch);

        // Nothing happens without a messaging client or without any fallback transport. The check
        // that follows also returns when a server-reaching transport has already started.
        if (client is null || (lanTransport is null && meshTransport is null))
        {
            return;
        }

        // A connection is already established: nothing to do.
        if (client.Messaging.Transports.Any(transport =>
                transport.Capabilities.CanReachServer && transport.State == TransportState.Started))
        {
            return;
        }

        // ActivateAsync reports whether the activation changed anything.
        var activationChanged = false;

        if (lanTransport is not null)
        {
            // The results are OR-ed together, so a change by either transport triggers one
            // notification at the end.
            activationChanged |= await lanTransport.ActivateAsync().ConfigureAwait(false);
            // If sign-out raised the epoch or replaced the field during the await, the instance
            // just activated is deactivated and the mesh step is skipped.
            if (Volatile.Read(ref _sessionEpoch) != epoch || !ReferenceEquals(_lanTransport, lanTransport))
            {
                await lanTransport.DeactivateAsync().ConfigureAwait(false);
                return;
            }
        }

        if (meshTransport is not null)
        {
            activationChanged |= await meshTransport.ActivateAsync().ConfigureAwait(false);
            if (Volatile.Read(ref _sessionEpoch) != epoch || !ReferenceEquals(_meshTransport, meshTransport))
            {
                await meshTransport.DeactivateAsync().ConfigureAwait(false);
                return;
            }
        }

        // Listeners are notified only when at least one activation changed something.
        if (activationChanged)
        {
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// Only fallbacks that are not already Stopped are deactivated. Listeners are notified even
    /// when nothing changed. OnTransportStateChanged calls this without awaiting it.
    /// </summary>
    private async Task DeactivateFallbackTransportsAsync()
    {
        if (_lanTransport is { State: not TransportState.Stopped } lanTransport)
        {
            await lanTransport.DeactivateAsync().ConfigureAwait(false);
        }

        if (_meshTransport is { State: not TransportState.Stopped } meshTransport)
        {
            await meshTransport.DeactivateAsync().ConfigureAwait(false);
        }

        NotifyStateChanged();
    }

    /// <summary>
    /// Before a send is attempted, check whether the client is connected to
    /// the server. If not, switch directly to a suitable fallback path
    /// rather than waiting for HTTP/WS communication to time out.
    /// </summary>
    private async ValueTask EnsureOfflineSendPathAsync()
    {
        if (IsServerConnected)
        {
            return;
        }

        // A fallback counts as idle only when it exists and has not started. For example, LAN
        // Started with no mesh makes both flags false, so nothing is activated.
        var lanIdle = _lanTransport is { } lanIdleCheck && lanIdleCheck.State != TransportState.Started;
        var meshIdle = _meshTransport is { } meshIdleCheck && meshIdleCheck.State != TransportState.Started;

        if (!lanIdle && !meshIdle)
        {
            return;
        }

        // The activation checks the server transports again itself, so it can still return without
        // activating anything.
        await ActivateFallbackTransportsAsync().ConfigureAwait(false);
    }

    // --- core plumbing ---

    private async ValueTask OnReceiptReceivedAsync(
        LorrirexMessagingClient sender,
        DeliveryReceiptEventArgs args,
        CancellationToken cancellationToken = default)
    {
        bool updated;
        // A terminal receipt (Rejected, Deleted, Failed) always replaces the status. Any other
        // receipt is applied only when it ranks above the current status, so a late Submitted
        // cannot undo a Delivered.
        lock (_stateLock)
        {
            updated = _timeline.TryGet(args.Receipt.MessageId, out var message);
            if (updated)
            {
                // Terminal statuses override the rank comparison.
                if (args.Receipt.Status is DeliveryStatus.Rejected or DeliveryStatus.Deleted or DeliveryStatus.Failed
                    || StatusRank(args.Receipt.Status) > StatusRank(message!.Status))
                {
                    message!.Status = args.Receipt.Status;
                }

                // The sequence only moves up. For example, current 40 with receipt 42 sets 42,
                // receipt 38 keeps 40, and a message with no sequence takes any positive receipt
                // sequence.
                if (args.Receipt.Sequence is { } receiptSequence && receiptSequence > 0
                    && (message!.Sequence is not { } current || receiptSequence > current))
                {
                    _timeline.SetSequence(message!, receiptSequence);
                }
            }
        }

        // The sequence is written to the store even when the message is not in the timeline. The
        // write happens outside the lock because it awaits.
        if (args.Receipt.Sequence is { } signedSequence && signedSequence > 0)
        {
            await PersistSequenceAsync(args.Receipt.MessageId, signedSequence, cancellationToken).ConfigureAwait(false);
        }

        // Listeners are notified whenever the message was found, even if neither status nor
        // sequence changed.
        if (updated)
        {
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// A resent message moves from Pending, Queued, Rejected, Deleted, Failed or no status back to
    /// Submitted. Delivered, Received and Read are left unchanged.
    /// </summary>
    private ValueTask OnMessageResentAsync(LorrirexMessagingClient sender, MessageResentEventArgs args, CancellationToken cancellationToken = default)
    {
        // The retried copy is the same message moving to a new transport:
        // the bubble stops showing the failure it came out of.
        var changed = false;
        lock (_stateLock)
        {
            if (_timeline.TryGet(args.MessageId, out var message) &&
                (message!.Status is null
                    or DeliveryStatus.Pending
                    or DeliveryStatus.Queued
                    or DeliveryStatus.Rejected
                    or DeliveryStatus.Deleted
                    or DeliveryStatus.Failed))
            {
                message.Status = DeliveryStatus.Submitted;
                changed = true;
            }
        }

        if (changed)
        {
            NotifyStateChanged();
        }

        return ValueTask.CompletedTask;
    }

    private ValueTask OnCallChangedAsync(ICallService sender, CallChangedEventArgs args, CancellationToken cancellationToken = default)
    {
        var session = args.Session;
        // TryAdd keeps the first time the session was seen Active, so later change events cannot
        // reset the start used for the call duration.
        if (session.State == CallSessionState.Active)
        {
            lock (_stateLock)
            {
                _callConnectedAt.TryAdd(session.Id, DateTimeOffset.UtcNow);
            }
        }

        switch (args.ChangeType)
        {
            case CallChangeType.Started:
            case CallChangeType.Incoming:
                // ActiveCall is set only for an active session, but the incoming notice below is
                // raised either way.
                if (session.IsActive)
                {
                    ActiveCall = session;
                }

                if (args.ChangeType == CallChangeType.Incoming)
                {
                    // The handler is copied to a local before the null check and invoked outside
                    // the lock.
                    var incoming = IncomingCall;
                    if (incoming is not null)
                    {
                        string callerName;
                        lock (_stateLock)
                        {
                            // The caller name comes from the cached user's display name if there
                            // is one, then from the initiator's display name, then from the
                            // initiator's id.
                            callerName = _usersById.TryGetValue(session.Initiator.Id, out var caller)
                                ? caller.DisplayName
                                : session.Initiator.DisplayName ?? session.Initiator.Id;
                        }

                        incoming(new CallNotice(session.ConversationId, callerName, session.Options.Video));
                    }
                }
                break;
            case CallChangeType.Rejected:
            case CallChangeType.Ended:
                // ActiveCall is cleared only when the ending session is the one held, compared by
                // ordinal id.
                if (string.Equals(ActiveCall?.Id, session.Id, StringComparison.Ordinal))
                {
                    ActiveCall = null;
                }

                MaybeEmitCallEvent(session, args.ChangeType);
                break;
            default:
                if (string.Equals(ActiveCall?.Id, session.Id, StringComparison.Ordinal))
                {
                    // For any other change, the held session is refreshed, or cleared once it is
                    // no longer active.
                    ActiveCall = session.IsActive ? session : null;
                }
                break;
        }

        NotifyStateChanged();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Only the client whose endpoint initiated the call emits the event, and only once per session
    /// id. The kind is "rejected" for Rejected, "ended" if the call ever connected, and "missed"
    /// otherwise. The duration is whole seconds since connection, so connecting at 10:00:00 and
    /// ending at 10:02:30.4 gives 150. Math.Max stops a clock step backwards from giving a negative
    /// value.
    /// </summary>
    private void MaybeEmitCallEvent(CallSession session, CallChangeType changeType)
    {
        if (_client is null || CurrentUserEndpoint is null
            || !session.Initiator.IsSameEndpoint(CurrentUserEndpoint))
        {
            return;
        }

        bool first;
        DateTimeOffset? connectedAt;
        lock (_stateLock)
        {
            // Add returns false for a session already recorded, so a repeated Ended or Rejected
            // for the same call sends nothing.
            first = _emittedCallEvents.Add(session.Id);
            connectedAt = _callConnectedAt.TryGetValue(session.Id, out var at) ? at : null;
        }

        if (!first)
        {
            return;
        }

        var connected = connectedAt is not null;
        var kind = changeType == CallChangeType.Rejected
            ? "rejected"
            : connected ? "ended" : "missed";
        var durationSeconds = connected
            ? (int?)Math.Max(0d, (DateTimeOffset.UtcNow - connectedAt!.Value).TotalSeconds)
            : null;

        // Sent without being awaited.
        _ = SendCallEventAsync(session.ConversationId, kind, session.Options.Video, session.Initiator.Id, durationSeconds);
    }

    private async Task SendCallEventAsync(string conversationId, string kind, bool video, string initiatorId, int? durationSeconds)
    {
        var notice = new CallEventNotice(kind, video, initiatorId, durationSeconds);
        // The notice is serialized as JSON with WebJsonOptions and sent with
        // CancellationToken.None, so no caller's token can cancel it.
        await SendOptimisticAsync(
            conversationId,
            "application/vnd.lorrirex.call-event+json",
            JsonSerializer.SerializeToUtf8Bytes(notice, WebJsonOptions),
            PayloadEncoding.Utf8Json,
            "call-event",
            null,
            null,
            CancellationToken.None).ConfigureAwait(false);
    }

    private ValueTask OnRtcSignalReceivedAsync(ICallService sender, RtcSignalReceivedEventArgs args, CancellationToken cancellationToken = default)
    {
        // Only these signal types reach the UI delegate; all others are dropped here.
        if (args.Signal.Type is RtcSignalType.Offer or RtcSignalType.Answer or RtcSignalType.IceCandidate
            or RtcSignalType.MediaDirection or RtcSignalType.CallAccepted)
        {
            RtcSignalForUi?.Invoke(args.Signal);
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Keeps each user's highest read sequence per conversation, so a late, older notice cannot
    /// move the cursor back. For example, stored 50 with notice 45 stays 50. This method does not
    /// notify listeners itself.
    /// </summary>
    private void ApplyReadNotice(ReadNotice notice)
    {
        lock (_stateLock)
        {
            if (!_readStates.TryGetValue(notice.ConversationId, out var readers))
            {
                readers = new Dictionary<string, long>(StringComparer.Ordinal);
                _readStates[notice.ConversationId] = readers;
            }

            if (!readers.TryGetValue(notice.UserId, out var previous)
                || notice.LastReadSequence > previous)
            {
                readers[notice.UserId] = notice.LastReadSequence;
            }
        }
    }

    private void ApplyPresence(MessageEnvelope envelope)
    {
        if (TryGetJsonPayload<PresenceUpdate>(envelope) is not { } presence)
        {
            return;
        }

        var changed = false;
        lock (_stateLock)
        {
            // A pushed update removes the polled entry for the user, so the pushed state takes
            // precedence.
            _polledPresence.Remove(presence.UserId);
            // The change flag is true only when set membership actually changes. An online user
            // reported online again leaves it false, and listeners are not notified.
            changed = presence.IsOnline
                ? _onlineUserIds.Add(presence.UserId)
                : _onlineUserIds.Remove(presence.UserId);
        }

        if (changed)
        {
            NotifyStateChanged();
        }
    }

    private void ApplyTyping(MessageEnvelope envelope)
    {
        // Typing notices from the current user are ignored.
        if (TryGetJsonPayload<TypingNotice>(envelope) is not { } typing
            || string.Equals(typing.UserId, CurrentUser?.Id, StringComparison.Ordinal))
        {
            return;
        }

        lock (_stateLock)
        {
            if (!_typingByConversation.TryGetValue(typing.ConversationId, out var users))
            {
                users = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
                _typingByConversation[typing.ConversationId] = users;
            }

            // Stores an expiry time rather than a flag, and each repeated notice pushes that
            // expiry forward.
            users[typing.UserId] = DateTimeOffset.UtcNow + TypingExpiry;
        }

        NotifyStateChanged();
    }

    private void ApplyDelete(string targetMessageId)
    {
        lock (_stateLock)
        {
            // An unknown message id changes neither the timeline nor the cache.
            if (!_timeline.TryGet(targetMessageId, out var message))
            {
                return;
            }

            message!.IsDeleted = true;
            message.Content = string.Empty;
            message.Reactions = EmptyReactions;
        }

        // The deleted state survives a restart: the cached envelope loses its content.
        _ = UpdateCachedEnvelopeAsync(targetMessageId, envelope => envelope with
        {
            Payload = Array.Empty<byte>(),
            Headers = new Dictionary<string, string>(envelope.Headers, StringComparer.Ordinal)
            {
                ["lorrirex.message.deleted"] = "true"
            }
        });
    }

    private void ApplyEdit(string targetMessageId, string newText, DateTimeOffset editedAt)
    {
        lock (_stateLock)
        {
            // Deleted messages are never edited, so a late edit cannot bring back cleared content.
            if (!_timeline.TryGet(targetMessageId, out var message) || message!.IsDeleted)
            {
                return;
            }

            message.Content = newText;
            message.EditedAt = editedAt;
        }

        _ = UpdateCachedEnvelopeAsync(targetMessageId, envelope =>
        {
            // Only text/plain envelopes are rewritten in the cache. Other payload types keep their
            // cached content even though the in-memory text was updated.
            if (envelope.PayloadType != "text/plain")
            {
                return envelope;
            }

            return envelope with
            {
                Payload = Encoding.UTF8.GetBytes(newText),
                Headers = new Dictionary<string, string>(envelope.Headers, StringComparer.Ordinal)
                {
                    ["lorrirex.message.edited-at"] = editedAt.ToString("O", CultureInfo.InvariantCulture)
                }
            };
        });
    }

    /// <summary>
    /// Sends a read mark only when the newest message differs from the one last marked. The id is
    /// recorded before the request, so repeated calls do not send duplicates. Nothing is sent when
    /// the conversation has no messages.
    /// </summary>
    private void MarkConversationRead(string conversationId)
    {
        string? lastMessageId;
        lock (_stateLock)
        {
            lastMessageId = _timeline.Newest(conversationId)?.MessageId;
            if (lastMessageId is null)
            {
                return;
            }

            if (_lastMarkedReadByConversation.TryGetValue(conversationId, out var seen)
                && string.Equals(seen, lastMessageId, StringComparison.Ordinal))
            {
                return;
            }

            _lastMarkedReadByConversation[conversationId] = lastMessageId;
        }

        _ = MarkConversationReadCoreAsync(conversationId, lastMessageId);
    }

    private async Task MarkConversationReadCoreAsync(string conversationId, string lastMessageId)
    {
        var unauthorized = false;
        try
        {
            await WithAuthRetryAsync(() => _apiClient.MarkConversationReadAsync(conversationId, lastMessageId))
                .ConfigureAwait(false);
        }
        catch (LorrirexUnauthorizedException)
        {
            unauthorized = true;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // On a network failure or timeout the recorded id is removed, so the next call tries
            // again. After an unauthorized response it stays in place.
            lock (_stateLock)
            {
                _lastMarkedReadByConversation.Remove(conversationId);
            }
        }

        if (unauthorized)
        {
            // The unauthorized handling runs after the catch block has finished.
            await HandleUnauthorizedAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Combines overlapping refreshes: while one is running, every caller gets that same task.
    /// Throttled calls also honour MetadataRefreshCooldown, measured from the last throttled start.
    /// Unthrottled calls skip the cooldown and leave its timestamp unchanged.
    /// </summary>
    private Task RefreshMetadataAsync(bool throttle)
    {
        lock (_metadataRefreshLock)
        {
            if (_metadataRefreshInFlight is { IsCompleted: false } inflight)
            {
                return inflight;
            }

            if (throttle)
            {
                var now = DateTimeOffset.UtcNow;
                if (now - _lastMetadataRefreshAt < MetadataRefreshCooldown)
                {
                    return Task.CompletedTask;
                }

                _lastMetadataRefreshAt = now;
            }

            // The task is stored while the lock is still held, so a caller that arrives at the
            // same moment finds it and joins it.
            _metadataRefreshInFlight = RefreshMetadataCoreAsync();
            return _metadataRefreshInFlight;
        }
    }

    private async Task RefreshMetadataCoreAsync()
    {
        // The ticket is taken before the fetch, so the apply step can tell whether a newer capture
        // was started in the meantime.
        var ticket = NextBootstrapTicket();
        var bootstrap = await WithAuthRetryAsync(() => _apiClient.GetBootstrapAsync()).ConfigureAwait(false);
        // The conversation the client has open takes precedence over the one the bootstrap
        // reports.
        await ApplyBootstrapAsync(bootstrap, ticket, _activeConversationId ?? bootstrap.ActiveConversationId, CancellationToken.None)
            .ConfigureAwait(false);
    }

    /// <summary>Every bootstrap capture takes a ticket before its fetch, so a
    /// slow capture can never overwrite a newer one when applied out of order.</summary>
    private long NextBootstrapTicket()
    {
        return Interlocked.Increment(ref _bootstrapTicket);
    }

    /// <summary>
    /// Fetches the next page of history older than the loaded window.
    /// </summary>
    public async ValueTask LoadOlderAsync(CancellationToken cancellationToken = default)
    {
        var conversationId = ActiveConversationId;
        if (_client is null || conversationId is null)
        {
            return;
        }

        long oldest;
        lock (_stateLock)
        {
            // Returns without loading when history is marked exhausted, when nothing is loaded yet
            // (no oldest sequence), or when a load is already running for the conversation. That
            // last check relies on Add returning false.
            if (_historyExhausted.Contains(conversationId)
                || _timeline.OldestSequence(conversationId) is not { } loadedOldest
                || !_isLoadingOlder.Add(conversationId))
            {
                return;
            }

            oldest = loadedOldest;
        }

        // Listeners are notified before and after the load, so a loading indicator can follow
        // _isLoadingOlder.
        NotifyStateChanged();
        try
        {
            await RunApiAsync<bool>(async () =>
            {
                // Requests history below the oldest sequence already loaded.
                await FetchHistoryPageAsync(conversationId, 0, oldest, cancellationToken).ConfigureAwait(false);
                return true;
            }, failureMessage: "Could not load older messages.", fallback: false, surfaceErrors: false)
                .ConfigureAwait(false);
        }
        finally
        {
            // The flag is cleared in finally, so a failed or cancelled load does not block the
            // next one.
            lock (_stateLock)
            {
                _isLoadingOlder.Remove(conversationId);
            }
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// The sequence the other active participants of a conversation have
    /// all read up to, for showing read markers: the slowest reader's
    /// cursor, where a participant without a cursor counts as 0. Null when
    /// there is no other active participant.
    /// </summary>
    public long? ReadWatermark(Conversation? conversation)
    {
        if (conversation is null)
        {
            return null;
        }

        // CurrentUser is read once, so the check that skips the current user is the same for every
        // participant.
        var savedSelf = CurrentUser;
        long? minimum = null;

        lock (_stateLock)
        {
            _readStates.TryGetValue(conversation.Id, out var readersById);
            foreach (var participant in conversation.Participants)
            {
                if (participant.Status != ConversationParticipantStatus.Active
                    || participant.Endpoint.Kind != EndpointKind.User
                    || (savedSelf is not null && participant.Endpoint.IsSameEndpoint(savedSelf.Address)))
                {
                    continue;
                }

                var reader = readersById is not null && readersById.TryGetValue(participant.Endpoint.Id, out var value)
                    ? value
                    : 0L;

                // For example, A at 30 and B at 25 give 25. If B has no cursor, B counts as 0 and
                // the result is 0.
                minimum = minimum is not { } current ? reader : Math.Min(current, reader);
            }
        }

        return minimum;
    }

    /// <summary>
    /// The status to display for a message, given the conversation's read
    /// watermark: an own, non-deleted message that was sent, delivered or
    /// received reads as Read once the watermark has reached its sequence.
    /// A sequence-less message never reaches the read display.
    /// </summary>
    public static DeliveryStatus? DisplayStatus(ChatMessageViewModel message, long? readWatermark)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Messages from others, deleted messages and messages with no status keep their stored
        // status. For example, an own Delivered message with sequence 12 shows Read at watermark
        // 12 and stays Delivered at 11.
        if (message.IsMine && !message.IsDeleted && message.Status is { } status)
        {
            return status switch
            {
                DeliveryStatus.Submitted or DeliveryStatus.Delivered or DeliveryStatus.Received
                    when message.Sequence is { } sequence
                         && readWatermark is { } watermark && sequence <= watermark =>
                    DeliveryStatus.Read,
                _ => status
            };
        }

        return message.Status;
    }

    /// <summary>
    /// Starts a catch-up window against the last sequence the server
    /// socket confirmed: deliveries at or below it count as catch-up. The
    /// window closes after a burst gap or after
    /// <see cref="CatchUpMaxDuration"/>.
    /// </summary>
    private void BeginCatchUp(WebSocketLorrirexMessageTransport? socket)
    {
        var now = DateTimeOffset.UtcNow;

        lock (_catchUpLock)
        {
            _catchUpActive = true;
            _catchUpStartedAt = now;
            _catchUpLastAt = now;

            // A missing socket gives a cursor of 0, so only the time window can classify
            // deliveries.
            _catchUpCursor = socket?.LastSequence ?? 0;
        }
    }

    /// <summary>
    /// Only deliveries that arrive through a server-reaching transport with this exact name can
    /// count as catch-up.
    /// </summary>
    private bool IsCatchUpDelivery(string sourceTransport, long sequence)
    {
        if (_client?.Messaging.Transports.Any(transport =>
                transport.Capabilities.CanReachServer
                && string.Equals(transport.Name, sourceTransport, StringComparison.Ordinal)) != true)
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow;

        lock (_catchUpLock)
        {
            // A positive sequence at or below the cursor is catch-up whether or not the window is
            // still open.
            if (sequence > 0 && sequence <= _catchUpCursor)
            {
                return true;
            }

            if (!_catchUpActive)
            {
                return false;
            }

            // Until the first delivery in the window, both times are equal and three times the
            // burst gap is allowed. Later deliveries must follow the previous one within one gap.
            // With a 2 s gap, the first may arrive up to 6 s after the start.
            var maxGap = _catchUpLastAt == _catchUpStartedAt
                ? CatchUpBurstGap * 3
                : CatchUpBurstGap;

            if (now - _catchUpLastAt > maxGap || now - _catchUpStartedAt > CatchUpMaxDuration)
            {
                // Once closed, the window stays closed until the next BeginCatchUp.
                _catchUpActive = false;
                return false;
            }

            _catchUpLastAt = now;
            return true;
        }
    }

    private async ValueTask PersistMessageAsync(LorrirexMessageRecord record, CancellationToken cancellationToken)
    {
        try
        {
            // A message is Outgoing only when its sender is the current user's address. Without a
            // current user, every message is stored as Incoming.
            var direction = CurrentUser is not null && record.Envelope.Sender.IsSameEndpoint(CurrentUser.Address)
                ? MessageDirection.Outgoing
                : MessageDirection.Incoming;

            await _messageStore.SaveAsync(
                new StoredMessage
                {
                    Envelope = record.Envelope,
                    Direction = direction,
                    Status = record.Status,
                    Sequence = record.Sequence,
                    Revision = record.Revision,
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException)
        {
            // Best-effort: storage failures are ignored.
        }
        catch (InvalidOperationException)
        {
            // Best-effort: storage failures are ignored.
        }
    }

    private async ValueTask PersistSequenceAsync(string messageId, long sequence, CancellationToken cancellationToken)
    {
        try
        {
            // Reads before writing, so only a message already stored with a different sequence is
            // rewritten. A message not yet stored is left for PersistMessageAsync.
            var existing = await _messageStore.GetAsync(messageId, cancellationToken)
                .ConfigureAwait(false);
            if (existing is not null && existing.Sequence != sequence)
            {
                await _messageStore.SaveAsync(existing with { Sequence = sequence }, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (SqliteException)
        {
            // Best-effort: storage failures are ignored.
        }
        catch (InvalidOperationException)
        {
            // Best-effort: storage failures are ignored.
        }
    }
}
