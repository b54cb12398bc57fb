using System.Collections.Concurrent;
using System.Text.Json;
using Lorrirex.Serialization;
using Microsoft.Extensions.Logging;

namespace Lorrirex;

/// <summary>
/// Sends and receives envelopes over a set of transports: outgoing envelopes are signed, stored and
/// routed; incoming ones are filtered, verified, stored and raised. Everything a transport delivers,
/// server notices and receipts included, arrives through <see cref="IMessageTransport.MessageReceived"/>.
/// </summary>
/// <remarks>
/// A stored incoming message that arrived over a server-capable transport is acknowledged with a
/// <see cref="DeliveryStatus.Delivered"/> receipt envelope (<see cref="LorrirexPayloadTypes.Receipt"/>)
/// addressed to the sender's user and sent back on that transport, so the relay carries it to the sender.
/// </remarks>
public sealed class LorrirexMessagingClient : IAsyncDisposable
{
    private readonly IMessageStore _store;
    private readonly IMessageProtector _protector;
    private readonly IMessageRouter _router;
    private readonly ILogger<LorrirexMessagingClient>? _logger;
    private readonly PeerTrustOptions _peerTrust;
    // Message ids whose send or resend is under way, so the retry loop never sends one twice at once.
    private readonly ConcurrentDictionary<string, byte> _inFlight = new(StringComparer.Ordinal);

    public LorrirexMessagingClient(
        IEnumerable<IMessageTransport> transports,
        IMessageStore store,
        IMessageProtector? protector,
        IMessageRouter? router,
        ILogger<LorrirexMessagingClient>? logger,
        PeerTrustOptions peerTrust)
    {
        ArgumentNullException.ThrowIfNull(transports);
        Transports = transports.ToArray();
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _protector = protector ?? PassthroughMessageProtector.Instance;
        _router = router ?? new CapabilityBasedMessageRouter();
        _logger = logger;
        _peerTrust = peerTrust ?? throw new ArgumentNullException(nameof(peerTrust));
        foreach (var transport in Transports)
        {
            transport.MessageReceived += OnTransportMessageReceivedAsync;
        }
    }

    public IReadOnlyList<IMessageTransport> Transports { get; }

    public event AsyncEventHandler<LorrirexMessagingClient, MessageReceivedEventArgs>? MessageReceived;

    public event AsyncEventHandler<LorrirexMessagingClient, DeliveryReceiptEventArgs>? ReceiptReceived;

    public event AsyncEventHandler<LorrirexMessagingClient, MessageResentEventArgs>? MessageResent;

    /// <summary>
    /// A transport that fails to start is logged and left in the state it reports, so the others
    /// still start.
    /// </summary>
    public async ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        foreach (var transport in Transports)
        {
            try
            {
                await transport.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger?.LogWarning(exception, "Transport {Transport} failed to start.", transport.Name);
            }
        }
    }

    public async ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        foreach (var transport in Transports)
        {
            await transport.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Signs the envelope, stores it as outgoing unless it is ephemeral, and sends it on the transport
    /// the router picks. Throws <see cref="NoTransportAvailableException"/> when none can carry it; a
    /// stored message is then left <see cref="DeliveryStatus.Queued"/> for the retry service, as it is
    /// when the transport itself fails. Returns the envelope as sent.
    /// </summary>
    public async ValueTask<MessageEnvelope> SendAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        var protectedEnvelope = await _protector.ProtectAsync(envelope, cancellationToken).ConfigureAwait(false);
        var stored = !LorrirexControlPayloads.IsEphemeral(protectedEnvelope.PayloadType);
        var messageId = protectedEnvelope.MessageId;
        _inFlight[messageId] = 0;
        try
        {
            if (stored)
            {
                await _store.SaveAsync(StoredMessage.Outgoing(protectedEnvelope, DeliveryStatus.Sending), cancellationToken).ConfigureAwait(false);
                // Cleared by a receipt from a server-capable transport; until then RetryUnconfirmedAsync
                // offers the message again.
                if (_store is ISyncableMessageStore syncable)
                {
                    await syncable.SetNeedsServerSyncAsync(messageId, true, cancellationToken).ConfigureAwait(false);
                }
            }

            await SendOnRoutedTransportAsync(protectedEnvelope, stored, Transports, cancellationToken).ConfigureAwait(false);
            return protectedEnvelope;
        }
        finally
        {
            _inFlight.TryRemove(messageId, out _);
        }
    }

    /// <summary>
    /// Sends a stored outgoing message again and raises <see cref="MessageResent"/> when a transport
    /// took it. An expired message is marked <see cref="DeliveryStatus.Expired"/> instead.
    /// </summary>
    public ValueTask<MessageResendOutcome> ResendAsync(string messageId, CancellationToken cancellationToken = default)
        => ResendAsync(messageId, Transports, cancellationToken);

    /// <summary>Resends only over transports that reach the server, for messages it has not confirmed.</summary>
    internal ValueTask<MessageResendOutcome> ResendToServerAsync(string messageId, CancellationToken cancellationToken = default)
        => ResendAsync(messageId, Transports.Where(transport => transport.Capabilities.CanReachServer).ToArray(), cancellationToken);

    private async ValueTask<MessageResendOutcome> ResendAsync(
        string messageId,
        IReadOnlyCollection<IMessageTransport> candidates,
        CancellationToken cancellationToken)
    {
        if (!_inFlight.TryAdd(messageId, 0))
        {
            return MessageResendOutcome.InFlight;
        }

        try
        {
            var message = await _store.GetAsync(messageId, cancellationToken).ConfigureAwait(false);
            if (message is null || message.Direction != MessageDirection.Outgoing)
            {
                return MessageResendOutcome.Failed;
            }

            if (message.Envelope.IsExpired())
            {
                await _store.UpdateStatusAsync(messageId, DeliveryStatus.Expired, cancellationToken).ConfigureAwait(false);
                return MessageResendOutcome.Failed;
            }

            var transport = await SendOnRoutedTransportAsync(message.Envelope, true, candidates, cancellationToken).ConfigureAwait(false);
            await AsyncEventInvoker.InvokeAsync(MessageResent, this, new MessageResentEventArgs(messageId, transport.Name), _logger, cancellationToken).ConfigureAwait(false);
            return MessageResendOutcome.Sent;
        }
        catch (NoTransportAvailableException)
        {
            return MessageResendOutcome.NoTransport;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger?.LogWarning(exception, "Resending message {MessageId} failed.", messageId);
            return MessageResendOutcome.Failed;
        }
        finally
        {
            _inFlight.TryRemove(messageId, out _);
        }
    }

    private async ValueTask<IMessageTransport> SendOnRoutedTransportAsync(
        MessageEnvelope envelope,
        bool stored,
        IReadOnlyCollection<IMessageTransport> candidates,
        CancellationToken cancellationToken)
    {
        var transport = await _router.SelectTransportAsync(envelope, candidates, cancellationToken).ConfigureAwait(false);
        try
        {
            if (transport is null)
            {
                throw new NoTransportAvailableException(envelope.MessageId);
            }

            await transport.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
        }
        catch when (stored)
        {
            await _store.UpdateStatusAsync(envelope.MessageId, DeliveryStatus.Queued, CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        // Moves forward only: a receipt that already arrived during the send keeps its later status.
        if (stored)
        {
            await _store.UpdateStatusAsync(envelope.MessageId, DeliveryStatus.Submitted, cancellationToken).ConfigureAwait(false);
        }

        return transport;
    }

    /// <summary>
    /// Never throws: a transport delivering to several receivers must not fail because of one of them.
    /// </summary>
    private async ValueTask OnTransportMessageReceivedAsync(
        IMessageTransport transport,
        MessageReceivedEventArgs args,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await ReceiveAsync(transport, args, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger?.LogWarning(exception, "Dropping message {MessageId} from {Transport}.", args.Envelope.MessageId, transport.Name);
        }
    }

    private async ValueTask ReceiveAsync(IMessageTransport transport, MessageReceivedEventArgs args, CancellationToken cancellationToken)
    {
        var fromPeer = !transport.Capabilities.CanReachServer;
        var envelope = await _protector.UnprotectAsync(args.Envelope, cancellationToken).ConfigureAwait(false);
        var ephemeral = LorrirexControlPayloads.IsEphemeral(envelope.PayloadType);
        var fromLocalUser = envelope.Sender.IsSameEndpoint(_peerTrust.LocalUser);
        // Receipts, presence and other notices only the server may originate are never taken from a
        // peer. The local user's own live notices coming back are echoes; stored ones from another of
        // the user's devices are kept, and this device's own sends are caught as duplicates.
        if ((fromPeer && LorrirexControlPayloads.IsServerAuthority(envelope.PayloadType))
            || (fromLocalUser && ephemeral)
            || (!ephemeral && !args.IsUpdate && await _store.ContainsAsync(envelope.MessageId, cancellationToken).ConfigureAwait(false)))
        {
            return;
        }

        // Peer transports have no server vouching for the sender: only a valid signature from an
        // active participant is accepted.
        var verified = fromPeer
            ? await _protector.VerifyPeerAsync(envelope, cancellationToken).ConfigureAwait(false)
              && await IsActiveParticipantAsync(envelope, cancellationToken).ConfigureAwait(false)
            : await _protector.VerifyAsync(envelope, cancellationToken).ConfigureAwait(false);
        if (!verified)
        {
            _logger?.LogWarning("Refusing unverified message {MessageId} from {Sender} over {Transport}.", envelope.MessageId, envelope.Sender, transport.Name);
            return;
        }

        if (envelope.PayloadType == LorrirexPayloadTypes.Receipt)
        {
            await ApplyReceiptAsync(envelope, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (!ephemeral && !await StoreIncomingAsync(envelope, args, fromLocalUser, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        await AsyncEventInvoker.InvokeAsync(
            MessageReceived,
            this,
            new MessageReceivedEventArgs(envelope, transport.Name) { Sequence = args.Sequence, Revision = args.Revision, IsUpdate = args.IsUpdate },
            _logger,
            cancellationToken).ConfigureAwait(false);

        if (!ephemeral && !args.IsUpdate && !fromLocalUser && !fromPeer && envelope.Sender.Kind == EndpointKind.User)
        {
            await AcknowledgeAsync(transport, envelope, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns false for an update whose revision does not advance the stored copy.
    /// </summary>
    private async ValueTask<bool> StoreIncomingAsync(MessageEnvelope envelope, MessageReceivedEventArgs args, bool fromLocalUser, CancellationToken cancellationToken)
    {
        var existing = args.IsUpdate ? await _store.GetAsync(envelope.MessageId, cancellationToken).ConfigureAwait(false) : null;
        if (existing is not null && args.Revision <= existing.Revision)
        {
            return false;
        }

        // Another of the local user's devices sent it; the server has it, so it counts as received.
        var message = existing is not null
            ? existing with { Envelope = envelope }
            : fromLocalUser
                ? StoredMessage.Outgoing(envelope, DeliveryStatus.Received)
                : StoredMessage.Incoming(envelope, DeliveryStatus.Delivered);
        await _store.SaveAsync(message with { Sequence = args.Sequence, Revision = args.Revision }, cancellationToken).ConfigureAwait(false);
        return true;
    }

    private async ValueTask<bool> IsActiveParticipantAsync(MessageEnvelope envelope, CancellationToken cancellationToken)
    {
        var conversation = await _peerTrust.ConversationStore.GetAsync(envelope.ConversationId, cancellationToken).ConfigureAwait(false);
        return conversation is not null && conversation.HasActiveParticipant(envelope.Sender);
    }

    private async ValueTask ApplyReceiptAsync(MessageEnvelope envelope, CancellationToken cancellationToken)
    {
        var receipt = envelope.GetJsonPayload<DeliveryReceipt>(LorrirexJson.Web);
        if (receipt is null)
        {
            return;
        }

        if (await _store.ContainsAsync(receipt.MessageId, cancellationToken).ConfigureAwait(false))
        {
            // The store applies DeliveryStatusProgress, so a late or repeated receipt never moves the
            // status backwards.
            await _store.UpdateStatusAsync(receipt.MessageId, receipt.Status, cancellationToken).ConfigureAwait(false);
            if (_store is ISyncableMessageStore syncable)
            {
                await syncable.SetNeedsServerSyncAsync(receipt.MessageId, false, cancellationToken).ConfigureAwait(false);
            }
        }

        await AsyncEventInvoker.InvokeAsync(ReceiptReceived, this, new DeliveryReceiptEventArgs(receipt), _logger, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Best effort: a receipt that cannot be sent is only logged.
    /// </summary>
    private async ValueTask AcknowledgeAsync(IMessageTransport transport, MessageEnvelope envelope, CancellationToken cancellationToken)
    {
        var receipt = new DeliveryReceipt(envelope.MessageId, DeliveryStatus.Delivered, _peerTrust.LocalUser, DateTimeOffset.UtcNow, transport.Name);
        var acknowledgement = MessageEnvelope.Create(
            envelope.ConversationId,
            _peerTrust.LocalUser,
            MessageRecipient.User(envelope.Sender.Id),
            LorrirexPayloadTypes.Receipt,
            JsonSerializer.SerializeToUtf8Bytes(receipt, LorrirexJson.Web),
            MessagePriority.Low,
            TimeSpan.FromMinutes(5),
            PayloadEncoding.Utf8Json);
        try
        {
            await transport.SendAsync(await _protector.ProtectAsync(acknowledgement, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger?.LogInformation(exception, "Could not acknowledge message {MessageId} over {Transport}.", envelope.MessageId, transport.Name);
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var transport in Transports)
        {
            transport.MessageReceived -= OnTransportMessageReceivedAsync;
            await transport.DisposeAsync().ConfigureAwait(false);
        }
    }
}
