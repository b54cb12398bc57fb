using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using Lorrirex.Serialization;

namespace Lorrirex;

/// <summary>
/// The live connection to the server: sends each envelope as one JSON text message and turns the
/// server's <see cref="LorrirexSocketFrame"/>s into <see cref="IMessageTransport.MessageReceived"/>
/// deliveries. Connects to <see cref="WebSocketTransportOptions.UriFactory"/> with
/// <see cref="LastSequence"/>, so the server replays what came after it, and reconnects with back-off.
/// </summary>
/// <remarks>
/// Frames other than <c>message</c> become envelopes of their <see cref="LorrirexPayloadTypes"/>, sent by
/// the server endpoint (<see cref="EndpointKind.Service"/> "server") to the local user, with the notice
/// (or receipt) as Web-default JSON payload. A <c>message</c> frame at or below <see cref="LastSequence"/>
/// is a revision of a message already delivered and arrives with <see cref="MessageReceivedEventArgs.IsUpdate"/>.
/// </remarks>
public sealed class WebSocketLorrirexMessageTransport : MessageTransportBase
{
    private const string ServerConversationId = "server";
    private static readonly EndpointAddress ServerEndpoint = new("server", EndpointKind.Service);
    private readonly WebSocketTransportOptions _options;
    private readonly EndpointAddress _localEndpoint;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    // Stored envelopes sent and not yet answered by a server receipt, by id: their conversation, which
    // the receipt does not name but the sync tracker needs.
    private readonly ConcurrentDictionary<string, string> _awaitingReceipt = new(StringComparer.Ordinal);
    private long _lastSequence;
    private int _gapSyncScheduled;
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _stop;
    private Task? _loop;

    public WebSocketLorrirexMessageTransport(WebSocketTransportOptions options, EndpointAddress localEndpoint, long initialSequence)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _localEndpoint = localEndpoint ?? throw new ArgumentNullException(nameof(localEndpoint));
        _lastSequence = initialSequence;
        Capabilities = new TransportCapabilities
        {
            TransportName = Name,
            Mode = TransportMode.Online,
            CanReachServer = true,
            SupportsGuaranteedDelivery = true,
            SupportsStoreAndForward = true,
            MaxPayloadBytes = options.MaxPayloadBytes,
        };
    }

    public override string Name => "websocket";

    public override TransportCapabilities Capabilities { get; }

    /// <summary>The highest server sequence delivered or confirmed; the next connection resumes after it.</summary>
    public long LastSequence => Interlocked.Read(ref _lastSequence);

    public event EventHandler<WebSocketAuthenticationFailedEventArgs>? AuthenticationFailed;

    /// <summary>The server closed the socket; a handler may set <see cref="WebSocketClosedByServerEventArgs.Reconnect"/> to false.</summary>
    public event EventHandler<WebSocketClosedByServerEventArgs>? ClosedByServer;

    public event EventHandler<SyncCompletedEventArgs>? SyncCompleted;

    /// <summary>Moves <see cref="LastSequence"/> forward to <paramref name="sequence"/>; it never moves back.</summary>
    public void UpdateLatestSequence(long sequence)
    {
        for (var current = LastSequence; sequence > current; current = LastSequence)
        {
            if (Interlocked.CompareExchange(ref _lastSequence, sequence, current) == current)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Returns after the first connection attempt. When it failed the transport keeps trying in the
    /// background, unless the handshake was refused and <see cref="WebSocketTransportOptions.StopOnAuthenticationFailure"/>
    /// is set: then <see cref="WebSocketAuthenticationException"/> is thrown.
    /// </summary>
    public override async ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        if (_loop is { IsCompleted: false })
        {
            return;
        }

        SetState(TransportState.Starting);
        var stop = new CancellationTokenSource();
        Interlocked.Exchange(ref _stop, stop)?.Dispose();
        var firstAttempt = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _loop = Task.Run(() => RunAsync(firstAttempt, stop.Token), CancellationToken.None);
        if (await firstAttempt.Task.WaitAsync(cancellationToken).ConfigureAwait(false) is { } failure)
        {
            throw failure;
        }
    }

    public override async ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        if (Interlocked.Exchange(ref _stop, null) is { } stop)
        {
            await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_socket is { State: WebSocketState.Open } socket)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (WebSocketException)
            {
                // Already gone.
            }
            finally
            {
                _sendLock.Release();
            }

            await stop.CancelAsync().ConfigureAwait(false);
            await _loop!.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            stop.Dispose();
        }

        SetState(TransportState.Stopped);
    }

    /// <summary>
    /// Sends may run during a receive dispatch (the messaging client acknowledges from there); they
    /// are serialized on their own lock. Throws when the socket is not connected.
    /// </summary>
    public override async ValueTask SendAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        var json = JsonSerializer.SerializeToUtf8Bytes(envelope, LorrirexJson.Web);
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_socket is not { State: WebSocketState.Open } socket || State != TransportState.Started)
            {
                throw new InvalidOperationException("The server socket is not connected.");
            }

            if (!LorrirexControlPayloads.IsEphemeral(envelope.PayloadType))
            {
                _awaitingReceipt[envelope.MessageId] = envelope.ConversationId;
            }

            await socket.SendAsync(json, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task RunAsync(TaskCompletionSource<Exception?> firstAttempt, CancellationToken stop)
    {
        var delay = _options.InitialReconnectDelay;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var reconnect = _options.AutoReconnect;
                using (var socket = new ClientWebSocket())
                {
                    socket.Options.CollectHttpResponseDetails = true;
                    socket.Options.KeepAliveInterval = _options.KeepAliveInterval;
                    socket.Options.KeepAliveTimeout = _options.KeepAliveTimeout;
                    try
                    {
                        if (_options.BeforeConnectAsync is { } beforeConnect)
                        {
                            await beforeConnect(stop).ConfigureAwait(false);
                        }

                        await socket.ConnectAsync(_options.UriFactory(LastSequence), stop).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (!stop.IsCancellationRequested)
                    {
                        if (socket.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                        {
                            reconnect &= !_options.StopOnAuthenticationFailure;
                            AuthenticationFailed?.Invoke(this, new WebSocketAuthenticationFailedEventArgs(socket.HttpStatusCode, reconnect));
                            if (_options.StopOnAuthenticationFailure)
                            {
                                SetState(TransportState.Failed);
                                firstAttempt.TrySetResult(new WebSocketAuthenticationException(socket.HttpStatusCode, exception));
                                return;
                            }
                        }

                        SetState(TransportState.Stopped);
                        firstAttempt.TrySetResult(null);
                        if (!reconnect)
                        {
                            return;
                        }

                        await Task.Delay(delay, stop).ConfigureAwait(false);
                        delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, _options.MaxReconnectDelay.Ticks));
                        continue;
                    }

                    _socket = socket;
                    delay = _options.InitialReconnectDelay;
                    SetState(TransportState.Started);
                    firstAttempt.TrySetResult(null);
                    var closedBy = await ReceiveUntilClosedAsync(socket, stop).ConfigureAwait(false);
                    await _sendLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                    _socket = null;
                    _sendLock.Release();
                    if (stop.IsCancellationRequested)
                    {
                        return;
                    }

                    SetState(TransportState.Stopped);
                    if (closedBy is { } close)
                    {
                        var args = new WebSocketClosedByServerEventArgs(close.Status, close.Description, reconnect);
                        ClosedByServer?.Invoke(this, args);
                        reconnect = args.Reconnect;
                    }
                }

                if (!reconnect)
                {
                    return;
                }

                await Task.Delay(delay, stop).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Stopped.
        }
        finally
        {
            firstAttempt.TrySetResult(null);
        }
    }

    /// <summary>
    /// Dispatches frames until the connection ends; returns the server's close status and description,
    /// or null when the connection was lost or stopped here.
    /// </summary>
    private async Task<(WebSocketCloseStatus Status, string Description)?> ReceiveUntilClosedAsync(ClientWebSocket socket, CancellationToken stop)
    {
        var buffer = new ArrayBufferWriter<byte>();
        try
        {
            while (true)
            {
                buffer.ResetWrittenCount();
                ValueWebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer.GetMemory(8192), stop).ConfigureAwait(false);
                    buffer.Advance(result.Count);
                }
                while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (socket.State == WebSocketState.CloseReceived)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                    }

                    return stop.IsCancellationRequested ? null : (socket.CloseStatus ?? WebSocketCloseStatus.Empty, socket.CloseStatusDescription ?? string.Empty);
                }

                LorrirexSocketFrame? frame;
                try
                {
                    frame = JsonSerializer.Deserialize<LorrirexSocketFrame>(buffer.WrittenSpan, LorrirexJson.Web);
                }
                catch (JsonException)
                {
                    continue;
                }

                if (frame is not null)
                {
                    await HandleFrameAsync(frame, stop).ConfigureAwait(false);
                }
            }
        }
        catch (Exception)
        {
            // A lost connection, or a delivery that failed: either way the socket is dropped and,
            // unless stopping, a new one resumes after LastSequence.
            return null;
        }
    }

    private ValueTask HandleFrameAsync(LorrirexSocketFrame frame, CancellationToken cancellationToken)
    {
        switch (frame.Type)
        {
            case LorrirexSocketFrame.MessageType when frame.Message is { } record:
                // A stored record at or below LastSequence was delivered before: it is an update.
                var isUpdate = record.Sequence > 0 && record.Sequence <= LastSequence;
                UpdateLatestSequence(record.Sequence);
                return PublishRecordAsync(record, isUpdate, observe: true, cancellationToken);
            case LorrirexSocketFrame.ReceiptType when frame.Receipt is { } receipt:
                // Only the server's receipts carry a sequence and revisions; frames arrive in sequence
                // order, so the confirmed sequence is also the resume point.
                UpdateLatestSequence(receipt.Sequence ?? 0);
                string? conversationId = null;
                if (receipt.Revision is not null && _awaitingReceipt.TryRemove(receipt.MessageId, out conversationId))
                {
                    Observe(conversationId, receipt.PreviousRevision, receipt.Revision.Value, cancellationToken);
                }

                return PublishNoticeAsync(conversationId, LorrirexPayloadTypes.Receipt, receipt, cancellationToken);
            case LorrirexSocketFrame.PresenceType when frame.Presence is { } presence:
                return PublishNoticeAsync(null, LorrirexPayloadTypes.Presence, presence, cancellationToken);
            case LorrirexSocketFrame.TypingType when frame.Typing is { } typing:
                return PublishNoticeAsync(typing.ConversationId, LorrirexPayloadTypes.Typing, typing, cancellationToken);
            case LorrirexSocketFrame.ReadType when frame.Read is { } read:
                return PublishNoticeAsync(read.ConversationId, LorrirexPayloadTypes.Read, read, cancellationToken);
            case LorrirexSocketFrame.ConversationType when frame.Conversation is { } change:
                return PublishNoticeAsync(change.Conversation.Id, LorrirexPayloadTypes.ConversationChanged, change, cancellationToken);
            case LorrirexSocketFrame.ContactType when frame.Contact is { } contact:
                return PublishNoticeAsync(null, LorrirexPayloadTypes.ContactChanged, contact, cancellationToken);
            case LorrirexSocketFrame.ErrorType when frame.MessageId is { } messageId:
                _awaitingReceipt.TryRemove(messageId, out var failedConversationId);
                return PublishNoticeAsync(failedConversationId, LorrirexPayloadTypes.SendFailure, new SendFailureNotice(messageId, frame.Error ?? string.Empty), cancellationToken);
            case LorrirexSocketFrame.SyncType:
                return new ValueTask(SyncAsync(null, cancellationToken));
            default:
                return ValueTask.CompletedTask;
        }
    }

    private async ValueTask PublishRecordAsync(LorrirexMessageRecord record, bool isUpdate, bool observe, CancellationToken cancellationToken)
    {
        await PublishReceivedAsync(
            new MessageReceivedEventArgs(record.Envelope, Name) { Sequence = record.Sequence, Revision = record.Revision, IsUpdate = isUpdate },
            cancellationToken).ConfigureAwait(false);
        if (observe && record.Sequence > 0)
        {
            Observe(record.Envelope.ConversationId, record.PreviousRevision, record.Revision, cancellationToken);
        }
    }

    private ValueTask PublishNoticeAsync<T>(string? conversationId, string payloadType, T notice, CancellationToken cancellationToken) =>
        PublishReceivedAsync(
            MessageEnvelope.Create(
                conversationId ?? ServerConversationId,
                ServerEndpoint,
                MessageRecipient.User(_localEndpoint.Id),
                payloadType,
                JsonSerializer.SerializeToUtf8Bytes(notice, LorrirexJson.Web),
                MessagePriority.Low,
                payloadEncoding: PayloadEncoding.Utf8Json),
            cancellationToken);

    /// <summary>Feeds the sync tracker; a gap that is still open after the grace period is synced.</summary>
    private void Observe(string conversationId, long? previousRevision, long revision, CancellationToken stop)
    {
        if (_options.SyncTracker is { } tracker
            && tracker.Observe(conversationId, previousRevision, revision)
            && Interlocked.Exchange(ref _gapSyncScheduled, 1) == 0)
        {
            _ = SyncGapsAsync(tracker, stop);
        }
    }

    private async Task SyncGapsAsync(ConversationSyncTracker tracker, CancellationToken stop)
    {
        try
        {
            // The flag is cleared before the last look, so a gap parked meanwhile is not missed.
            do
            {
                while (tracker.HasGaps)
                {
                    await Task.Delay(_options.SyncGapGrace, stop).ConfigureAwait(false);
                    if (tracker.GapsOlderThan(_options.SyncGapGrace) is { Count: > 0 } gaps)
                    {
                        await SyncAsync(gaps, stop).ConfigureAwait(false);
                    }
                }

                Volatile.Write(ref _gapSyncScheduled, 0);
            }
            while (tracker.HasGaps && Interlocked.Exchange(ref _gapSyncScheduled, 1) == 0);
        }
        catch (OperationCanceledException)
        {
            Volatile.Write(ref _gapSyncScheduled, 0);
        }
    }

    /// <summary>
    /// Asks the server for what changed after the tracker's cursors (all of them, with the unlisted
    /// conversations, or only <paramref name="conversationIds"/>), delivers it, moves the cursors and
    /// raises <see cref="SyncCompleted"/>. A failed sync is left for the next trigger.
    /// </summary>
    private async Task SyncAsync(IReadOnlyCollection<string>? conversationIds, CancellationToken cancellationToken)
    {
        if (_options.SyncAsync is not { } sync)
        {
            return;
        }

        await _syncLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var tracker = _options.SyncTracker;
            LorrirexSyncResponse? first = null;
            while (true)
            {
                var askedAt = tracker?.Now ?? DateTimeOffset.UtcNow;
                var cursors = (tracker?.Snapshot() ?? new Dictionary<string, long>())
                    .Where(cursor => conversationIds is null || conversationIds.Contains(cursor.Key))
                    .Select(cursor => new LorrirexSyncCursor(cursor.Key, cursor.Value))
                    .ToArray();
                var response = await sync(new LorrirexSyncRequest(cursors, IncludeUnlisted: first is null && conversationIds is null), cancellationToken).ConfigureAwait(false);
                first ??= response;
                foreach (var cursor in cursors)
                {
                    var records = response.Conversations.FirstOrDefault(changes => changes.ConversationId == cursor.ConversationId)?.Messages ?? [];
                    foreach (var record in records)
                    {
                        await PublishRecordAsync(record, record.Sequence <= LastSequence, observe: false, cancellationToken).ConfigureAwait(false);
                    }

                    if (records.Count > 0)
                    {
                        tracker?.Advance(cursor.ConversationId, records.Max(record => record.Revision));
                    }

                    tracker?.SettleUpTo(cursor.ConversationId, askedAt);
                }

                foreach (var gone in response.Gone)
                {
                    tracker?.Forget(gone);
                }

                conversationIds = response.Conversations.Where(changes => changes.HasMore).Select(changes => changes.ConversationId).ToArray();
                if (conversationIds.Count == 0)
                {
                    break;
                }
            }

            SyncCompleted?.Invoke(this, new SyncCompletedEventArgs(first!.Gone, first.Unlisted));
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Retried on the next sync frame or gap.
        }
        finally
        {
            _syncLock.Release();
        }
    }
}
