/*
 * Carries WebRTC call signals over the shared messaging client. Outgoing signals are serialized to
 * JSON and sent as high-priority envelopes with a five-minute time to live. The constructor
 * subscribes to the client's MessageReceived event, and Dispose removes that handler. An incoming
 * message must pass several checks in order: the payload type, JSON decoding, an echo check, a
 * check that its claimed sender matches the envelope's sender, and the target. Only then is
 * SignalReceived raised with the signal and its envelope.
 */
using Microsoft.Extensions.Logging;
namespace Lorrirex;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Carries WebRTC call setup as ordinary, signed Lorrirex messages. A listener receives the signal and the
/// envelope that carried it in <see cref="RtcSignalReceivedEventArgs" />.
/// </summary>
public sealed class MessageRtcSignalingClient : IRtcSignalingClient, IDisposable
{
    /// <summary>
    /// Tags outgoing signals and filters incoming ones, so both sides must use this same string or
    /// signals are silently ignored.
    /// </summary>
    private const string RtcSignalPayloadType = "application/vnd.lorrirex.rtc.signal+json";

    private readonly LorrirexMessagingClient _messagingClient;
    private readonly EndpointAddress _localEndpoint;
    private readonly System.Text.Json.JsonSerializerOptions? _serializerOptions;
    private readonly ILogger? _logger;

    public MessageRtcSignalingClient(
        LorrirexMessagingClient messagingClient,
        EndpointAddress localEndpoint,
        System.Text.Json.JsonSerializerOptions? serializerOptions = null,
        ILogger? logger = null)
    {
        _messagingClient = messagingClient ?? throw new ArgumentNullException(nameof(messagingClient));
        _localEndpoint = localEndpoint ?? throw new ArgumentNullException(nameof(localEndpoint));
        _serializerOptions = serializerOptions;
        _logger = logger;
        // The messaging client keeps a reference to this handler until Dispose removes it, so an
        // undisposed instance stays alive and keeps raising SignalReceived.
        _messagingClient.MessageReceived += OnMessageReceivedAsync;
    }

    /// <summary>Raised when a verified Lorrirex message contains a call-signal payload.</summary>
    public event AsyncEventHandler<IRtcSignalingClient, RtcSignalReceivedEventArgs>? SignalReceived;

    /// <inheritdoc />
    public async ValueTask SendSignalAsync(RtcSignalEnvelope signal, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(signal);
        cancellationToken.ThrowIfCancellationRequested();

        // Uses the same serializer options as the decode step in OnMessageReceivedAsync; if they
        // differ, a peer's signals may not deserialize.
        byte[] payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(signal, _serializerOptions);

        // Signaling must not trail behind queued bulk messages.
        var envelope = MessageEnvelope.Create(
            signal.ConversationId,
            signal.From,
            ResolveRecipient(signal),
            RtcSignalPayloadType,
            payload,
            MessagePriority.High,
            TimeSpan.FromMinutes(5),
            PayloadEncoding.Utf8Json,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [LorrirexHeaders.ClientMessageType] = "rtc-signal",
                [LorrirexHeaders.CallSessionId] = signal.SessionId,
                [LorrirexHeaders.RtcSignalType] = signal.Type.ToString(),
            });

        // The send result is discarded; failures surface only as exceptions from SendAsync.
        _ = await _messagingClient.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Unsubscribes from messaging events. It does not dispose the shared messaging client.</summary>
    public void Dispose() => _messagingClient.MessageReceived -= OnMessageReceivedAsync;

    private async ValueTask OnMessageReceivedAsync(
        LorrirexMessagingClient sender,
        MessageReceivedEventArgs args,
        CancellationToken cancellationToken = default)
    {
        // Ordinal comparison; any other payload type belongs to other listeners and is skipped
        // without logging.
        if (!string.Equals(args.Envelope.PayloadType, RtcSignalPayloadType, StringComparison.Ordinal))
        {
            return;
        }

        RtcSignalEnvelope? signal;
        try
        {
            // Only JsonException is caught and logged. A JSON null yields a null signal, which the
            // next check drops.
            signal = args.Envelope.GetJsonPayload<RtcSignalEnvelope>(_serializerOptions);
        }
        catch (System.Text.Json.JsonException exception)
        {
            _logger?.LogWarning(
                exception,
                "Dropping malformed RTC signal {MessageId}.",
                args.Envelope.MessageId);
            return;
        }

        // A missing From is dropped, and so are signals from this endpoint, such as its own
        // messages delivered back to it.
        if (signal?.From is null || signal.From.IsSameEndpoint(_localEndpoint))
        {
            return;
        }

        // The From inside the payload must name the same endpoint as the envelope's Sender, so a
        // signal cannot claim another sender.
        if (!signal.From.IsSameEndpoint(args.Envelope.Sender))
        {
            _logger?.LogWarning(
                "Dropping RTC signal {MessageId}: it claims to be from {From} but was sent by {Sender}.",
                args.Envelope.MessageId,
                signal.From,
                args.Envelope.Sender);
            return;
        }

        // A signal might be addressed to another of this user's devices.
        if (signal.To is not null && !signal.To.IsSameEndpoint(_localEndpoint))
        {
            return;
        }

        // Signals with no To are treated as conversation-wide and delivered, as are signals
        // addressed to this endpoint.
        await AsyncEventInvoker.InvokeAsync(
            SignalReceived,
            this,
            new RtcSignalReceivedEventArgs(signal, args.Envelope),
            _logger,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A null To addresses the conversation, and a User or Device endpoint maps to that recipient
    /// kind. Any other kind also falls back to the conversation.
    /// </summary>
    private static MessageRecipient ResolveRecipient(RtcSignalEnvelope signal) =>
        signal.To is null
            ? MessageRecipient.Conversation(signal.ConversationId)
            : signal.To.Kind switch
            {
                EndpointKind.User => MessageRecipient.User(signal.To.Id),
                EndpointKind.Device => MessageRecipient.Device(signal.To.Id),
                _ => MessageRecipient.Conversation(signal.ConversationId),
            };
}
