/*
 * Builds one local user's messaging and calling facade and wires its parts together. The
 * constructor takes each store, policy and signaling client from the options, falling back to
 * defaults, and shares those same instances with the messaging client, the call service and an
 * optional retry service. StartAsync saves the user (and the device, if set) before starting
 * messaging, then sets the started flag and starts the retry loop. Each send helper checks its
 * arguments and encodes its payload as UTF-8 text or web-style JSON. It then goes through
 * SendPayloadAsync and CreateEnvelopeAsync, which check the conversation policy, build headers and
 * the recipient, and hand the envelope to the messaging client.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Lorrirex;

public sealed class LorrirexClient : IAsyncDisposable
{
    /// <summary>
    /// The key of the message event stream in <see cref="LorrirexBootstrapResponse.SequenceBySourceEvent"/>.
    /// </summary>
    public const string SubscriptionKey = "messages";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; one shared instance keeps
    /// every JSON payload sent here in the same shape.
    /// </summary>
    private static readonly JsonSerializerOptions WebJsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IConversationPolicy _conversationPolicy;
    private readonly MessageRetryService? _retryService;
    /// <summary>
    /// Read from the retry options even when the retry service is off, so RetryUnconfirmedAsync
    /// still has a batch limit; with no options it takes the default of a fresh
    /// MessageRetryOptions.
    /// </summary>
    private readonly int _retryBatchSize;
    /// <summary>
    /// Volatile so that IsRunning, read from any thread, sees the latest write from StartAsync or
    /// StopAsync.
    /// </summary>
    private volatile bool _started;

    public LorrirexClient(LorrirexClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.User);
        ArgumentNullException.ThrowIfNull(options.Transports);

        // Materialized once, so a lazy sequence is enumerated a single time and the emptiness
        // check sees exactly the set given to the messaging client.
        var transports = options.Transports.ToArray();
        if (transports.Length == 0)
        {
            throw new ArgumentException("At least one transport is required.", nameof(options));
        }

        CurrentUser = options.User;
        CurrentDevice = options.Device;
        // A store left null in the options gets a new in-memory instance; whichever instance is
        // chosen is then passed to the managers and services below, so all of them read and write
        // one state.
        Users = options.UserStore ?? new InMemoryUserStore();
        ConversationStore = options.ConversationStore ?? new InMemoryConversationStore();
        Messages = options.MessageStore ?? new InMemoryMessageStore();
        CallStore = options.CallStore ?? new InMemoryCallStore();
        _conversationPolicy = options.ConversationPolicy ?? DefaultConversationPolicy.Instance;
        // The manager, the call service and CreateEnvelopeAsync all use this one policy instance,
        // so they agree on who may send.
        Conversations = new ConversationManager(ConversationStore, _conversationPolicy);
        // The logger is null when no factory is given; PeerTrustOptions hands the messaging client
        // the local address and the same conversation store used here.
        Messaging = new LorrirexMessagingClient(
            transports,
            Messages,
            options.Protector,
            options.Router,
            options.LoggerFactory?.CreateLogger<LorrirexMessagingClient>(),
            new PeerTrustOptions
            {
                LocalUser = CurrentUser.Address,
                ConversationStore = ConversationStore,
            });
        // The default signaling client is built on Messaging, so call signaling goes over the
        // message transports unless the options supply another client.
        RtcSignaling = options.RtcSignaling ?? new MessageRtcSignalingClient(
            Messaging,
            LocalEndpoint,
            logger: options.LoggerFactory?.CreateLogger<MessageRtcSignalingClient>());
        Calls = new LorrirexCallService(
            LocalEndpoint,
            ConversationStore,
            _conversationPolicy,
            CallStore,
            RtcSignaling,
            options.CallOptions,
            options.LoggerFactory?.CreateLogger<LorrirexCallService>());

        _retryBatchSize = (options.RetryOptions ?? new MessageRetryOptions()).BatchSize;
        // When disabled, _retryService stays null and both StartAsync and DisposeAsync skip it.
        if (options.EnableRetryService)
        {
            _retryService = new MessageRetryService(
                Messaging,
                Messages,
                options.RetryOptions,
                options.LoggerFactory?.CreateLogger<MessageRetryService>());
        }
    }

    public LorrirexUser CurrentUser { get; }

    public LorrirexDevice? CurrentDevice { get; }

    public EndpointAddress LocalEndpoint => CurrentUser.Address;

    public IUserStore Users { get; }

    public IConversationStore ConversationStore { get; }

    public ConversationManager Conversations { get; }

    public IMessageStore Messages { get; }

    public ICallStore CallStore { get; }

    public LorrirexMessagingClient Messaging { get; }

    public IRtcSignalingClient RtcSignaling { get; }

    public ICallService Calls { get; }

    /// <summary>
    /// True between StartAsync and StopAsync while a transport that reaches the server is started.
    /// </summary>
    public bool IsRunning => _started && Messaging.Transports.Any(transport =>
        transport.Capabilities.CanReachServer && transport.State == TransportState.Started);

    /// <summary>
    /// Handlers are attached to the messaging client itself, so the sender they receive is the
    /// LorrirexMessagingClient, not this object.
    /// </summary>
    public event AsyncEventHandler<LorrirexMessagingClient, MessageReceivedEventArgs> MessageReceived
    {
        add => Messaging.MessageReceived += value;
        remove => Messaging.MessageReceived -= value;
    }

    public event AsyncEventHandler<LorrirexMessagingClient, DeliveryReceiptEventArgs> ReceiptReceived
    {
        add => Messaging.ReceiptReceived += value;
        remove => Messaging.ReceiptReceived -= value;
    }

    public event AsyncEventHandler<LorrirexMessagingClient, MessageResentEventArgs> MessageResent
    {
        add => Messaging.MessageResent += value;
        remove => Messaging.MessageResent -= value;
    }

    /// <summary>
    /// The user and device are saved before transports start. _started is set only after
    /// Messaging.StartAsync returns, so if that call throws, IsRunning stays false and the retry
    /// service is not started.
    /// </summary>
    public async ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        await Users.SaveUserAsync(CurrentUser, cancellationToken).ConfigureAwait(false);
        if (CurrentDevice is not null)
        {
            await Users.SaveDeviceAsync(CurrentDevice, cancellationToken).ConfigureAwait(false);
        }

        await Messaging.StartAsync(cancellationToken).ConfigureAwait(false);
        _started = true;
        _retryService?.Start();
    }

    /// <summary>
    /// The flag is cleared first so IsRunning turns false at once; only messaging is stopped here,
    /// while the retry service is ended by DisposeAsync.
    /// </summary>
    public ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        _started = false;
        return Messaging.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Resends at once what the server has not confirmed: outgoing messages no receipt from a
    /// server-capable transport has acknowledged go to such a transport, and the other pending
    /// messages to any transport the router picks.
    /// </summary>
    public async ValueTask RetryUnconfirmedAsync(CancellationToken cancellationToken = default)
    {
        // A store without ISyncableMessageStore yields an empty list, so only the pending pass
        // below runs; both passes are capped at _retryBatchSize.
        var unconfirmed = Messages is ISyncableMessageStore syncable
            ? await syncable.GetNeedingServerSyncAsync(_retryBatchSize, cancellationToken).ConfigureAwait(false)
            : [];
        foreach (var message in unconfirmed)
        {
            await Messaging.ResendToServerAsync(message.Envelope.MessageId, cancellationToken).ConfigureAwait(false);
        }

        // Pending messages already resent to the server above are skipped by id, so no message is
        // sent twice in one call. Example: unconfirmed {A, B} and pending {B, C} give
        // ResendToServerAsync for A and B, then ResendAsync for C only.
        foreach (var message in await Messages.GetPendingAsync(_retryBatchSize, cancellationToken).ConfigureAwait(false))
        {
            if (!unconfirmed.Any(candidate => candidate.Envelope.MessageId == message.Envelope.MessageId))
            {
                await Messaging.ResendAsync(message.Envelope.MessageId, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Shorthand that fixes the call options to audio only; the video and general variants below
    /// differ only in the CallOptions they pass.
    /// </summary>
    public ValueTask<CallSession> StartAudioCallAsync(
        string conversationId,
        CancellationToken cancellationToken = default)
    {
        return Calls.StartCallAsync(conversationId, CallOptions.AudioOnly(), cancellationToken);
    }

    public ValueTask<CallSession> StartVideoCallAsync(
        string conversationId,
        CancellationToken cancellationToken = default)
    {
        return Calls.StartCallAsync(conversationId, CallOptions.AudioVideo(), cancellationToken);
    }

    public ValueTask<CallSession> StartCallAsync(
        string conversationId,
        CallOptions options,
        CancellationToken cancellationToken = default)
    {
        return Calls.StartCallAsync(conversationId, options, cancellationToken);
    }

    public ValueTask<MessageEnvelope> SendTextAsync(
        string conversationId,
        string text,
        MessagePriority priority = MessagePriority.Normal,
        string? replyToMessageId = null,
        CancellationToken cancellationToken = default)
    {
        // Null, empty and whitespace-only text are all rejected before any conversation lookup.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Text is required.", nameof(text));
        }

        // Text travels as raw UTF-8 rather than JSON, and the reply target becomes the envelope's
        // previous-message id.
        return SendPayloadAsync(
            conversationId,
            LorrirexPayloadTypes.Text,
            Encoding.UTF8.GetBytes(text),
            PayloadEncoding.Utf8Text,
            "text",
            priority,
            previousMessageId: replyToMessageId,
            cancellationToken: cancellationToken);
    }

    public ValueTask<MessageEnvelope> SendDeleteAsync(
        string conversationId,
        string targetMessageId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(targetMessageId))
        {
            throw new ArgumentException("Target message id is required.", nameof(targetMessageId));
        }

        // Delete, reaction and edit go as JSON requests naming the target message, with normal
        // priority, no time to live and no ephemeral header.
        return SendJsonPayloadAsync(
            conversationId,
            LorrirexPayloadTypes.Delete,
            new MessageDeleteRequest(targetMessageId),
            "delete",
            cancellationToken: cancellationToken);
    }

    public ValueTask<MessageEnvelope> SendReactionAsync(
        string conversationId,
        string targetMessageId,
        string emoji,
        bool remove = false,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(targetMessageId))
        {
            throw new ArgumentException("Target message id is required.", nameof(targetMessageId));
        }

        // What counts as a valid reaction is decided entirely by MessageReactions.IsValidEmoji.
        if (!MessageReactions.IsValidEmoji(emoji))
        {
            throw new ArgumentException("A reaction is required.", nameof(emoji));
        }

        return SendJsonPayloadAsync(
            conversationId,
            LorrirexPayloadTypes.Reaction,
            new MessageReactionRequest(targetMessageId, emoji, remove),
            "reaction",
            cancellationToken: cancellationToken);
    }

    public ValueTask<MessageEnvelope> SendEditAsync(
        string conversationId,
        string targetMessageId,
        string newText,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(targetMessageId))
        {
            throw new ArgumentException("Target message id is required.", nameof(targetMessageId));
        }

        if (string.IsNullOrWhiteSpace(newText))
        {
            throw new ArgumentException("New text is required.", nameof(newText));
        }

        return SendJsonPayloadAsync(
            conversationId,
            LorrirexPayloadTypes.Edit,
            new MessageEditRequest(targetMessageId, newText),
            "edit",
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Location is sent with low priority, a 90 s time to live and the ephemeral header. The built
    /// envelope is dropped because this method returns no value.
    /// </summary>
    public async ValueTask SendLocationAsync(
        LocationNotice notice,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(notice);

        await SendJsonPayloadAsync(
            notice.ConversationId,
            LorrirexPayloadTypes.Location,
            notice,
            "location",
            MessagePriority.Low,
            TimeSpan.FromSeconds(90),
            ephemeral: true,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask SendTypingAsync(
        string conversationId,
        CancellationToken cancellationToken = default)
    {
        // Typing uses the same low-priority, ephemeral path with a 10 s time to live; the notice
        // stamps the sender's user id and the current UTC time.
        await SendJsonPayloadAsync(
            conversationId,
            LorrirexPayloadTypes.Typing,
            new TypingNotice(conversationId, CurrentUser.Id, DateTimeOffset.UtcNow),
            "typing",
            MessagePriority.Low,
            TimeSpan.FromSeconds(10),
            ephemeral: true,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Public, so callers can build an envelope without sending it. A policy refusal throws
    /// InvalidOperationException before any header is built.
    /// </summary>
    public async ValueTask<MessageEnvelope> CreateEnvelopeAsync(
        string conversationId,
        string payloadType,
        byte[] payload,
        PayloadEncoding payloadEncoding = PayloadEncoding.Binary,
        MessagePriority priority = MessagePriority.Normal,
        TimeSpan? timeToLive = null,
        IReadOnlyDictionary<string, string>? additionalHeaders = null,
        string? previousMessageId = null,
        int maxHops = 8,
        CancellationToken cancellationToken = default)
    {
        var conversation = await Conversations.GetRequiredAsync(conversationId, cancellationToken).ConfigureAwait(false);
        if (!await _conversationPolicy.CanSendAsync(conversation, CurrentUser.Address, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException($"User '{CurrentUser.Id}' cannot send to conversation '{conversationId}'.");
        }

        // Keys compare ordinally. Conversation kind and sender id are set first and the device id
        // only when a device exists; additional headers are copied last, so they overwrite any of
        // these on the same key.
        var headers = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [LorrirexHeaders.ConversationKind] = conversation.Kind.ToString(),
            [LorrirexHeaders.SenderUserId] = CurrentUser.Id,
        };

        if (CurrentDevice is not null)
        {
            headers[LorrirexHeaders.SenderDeviceId] = CurrentDevice.Id;
        }

        if (additionalHeaders is not null)
        {
            foreach (var header in additionalHeaders)
            {
                headers[header.Key] = header.Value;
            }
        }

        // The recipient is derived from the conversation kind; maxHops defaults to 8 unless the
        // caller passes another value.
        return MessageEnvelope.Create(
            conversation.Id,
            CurrentUser.Address,
            ResolveRecipient(conversation),
            payloadType,
            payload,
            priority,
            timeToLive,
            payloadEncoding,
            headers,
            previousMessageId,
            maxHops);
    }

    /// <summary>
    /// Serializes with the shared web options to UTF-8 JSON bytes; no previous-message id is
    /// passed, so JSON payloads never reference an earlier message.
    /// </summary>
    private ValueTask<MessageEnvelope> SendJsonPayloadAsync<T>(
        string conversationId,
        string payloadType,
        T payload,
        string clientMessageType,
        MessagePriority priority = MessagePriority.Normal,
        TimeSpan? timeToLive = null,
        bool ephemeral = false,
        CancellationToken cancellationToken = default)
    {
        return SendPayloadAsync(
            conversationId,
            payloadType,
            JsonSerializer.SerializeToUtf8Bytes(payload, WebJsonOptions),
            PayloadEncoding.Utf8Json,
            clientMessageType,
            priority,
            timeToLive,
            ephemeral,
            cancellationToken: cancellationToken);
    }

    private async ValueTask<MessageEnvelope> SendPayloadAsync(
        string conversationId,
        string payloadType,
        byte[] payload,
        PayloadEncoding payloadEncoding,
        string clientMessageType,
        MessagePriority priority = MessagePriority.Normal,
        TimeSpan? timeToLive = null,
        bool ephemeral = false,
        string? previousMessageId = null,
        CancellationToken cancellationToken = default)
    {
        // The client message type header carries the helper's kind string, such as "reaction"; the
        // ephemeral header is added only when asked for.
        var headers = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [LorrirexHeaders.ClientMessageType] = clientMessageType,
        };
        if (ephemeral)
        {
            headers[LorrirexHeaders.Ephemeral] = "true";
        }

        var envelope = await CreateEnvelopeAsync(
            conversationId,
            payloadType,
            payload,
            payloadEncoding,
            priority,
            timeToLive,
            headers,
            previousMessageId,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // The envelope is returned only after SendAsync completes; if sending throws, the caller
        // gets the exception and no envelope.
        await Messaging.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
        return envelope;
    }

    /// <summary>
    /// The retry service goes first, then the call and signaling services if they are disposable,
    /// and the messaging client last, so the services built on Messaging are shut down before it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_retryService is not null)
        {
            await _retryService.DisposeAsync().ConfigureAwait(false);
        }

        if (Calls is IDisposable disposableCalls)
        {
            disposableCalls.Dispose();
        }

        if (RtcSignaling is IDisposable disposableSignaling)
        {
            disposableSignaling.Dispose();
        }

        await Messaging.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Any kind not listed falls back to a group recipient addressed by the conversation id.
    /// </summary>
    private MessageRecipient ResolveRecipient(Conversation conversation)
    {
        return conversation.Kind switch
        {
            ConversationKind.Direct => ResolveDirectRecipient(conversation),
            ConversationKind.Group => MessageRecipient.Group(conversation.Id),
            ConversationKind.Channel => MessageRecipient.Channel(conversation.Id),
            ConversationKind.Broadcast => MessageRecipient.Broadcast(conversation.Id),
            _ => MessageRecipient.Group(conversation.Id),
        };
    }

    private MessageRecipient ResolveDirectRecipient(Conversation conversation)
    {
        // Picks the first active participant whose endpoint is not the local address; inactive
        // participants are ignored.
        var remote = conversation.Participants
            .Where(participant => participant.Status == ConversationParticipantStatus.Active)
            .Select(participant => participant.Endpoint)
            .FirstOrDefault(endpoint => !endpoint.IsSameEndpoint(CurrentUser.Address));

        // With no such participant, for example when only the local user is active, the message is
        // addressed to the current user's own id.
        if (remote is null)
        {
            return MessageRecipient.User(CurrentUser.Id);
        }

        // Device endpoints become device recipients; every other endpoint kind is addressed as a
        // user.
        return remote.Kind switch
        {
            EndpointKind.User => MessageRecipient.User(remote.Id),
            EndpointKind.Device => MessageRecipient.Device(remote.Id),
            _ => MessageRecipient.User(remote.Id),
        };
    }
}
