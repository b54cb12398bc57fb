/*
 * Fixtures for messaging tests. ClientPair starts Alice and Bob as LorrirexClient instances that
 * share one InMemoryMessageHub, one conversation store and one user store. It saves a direct
 * conversation between them before either client starts. Party bundles each client with its
 * transport and protector and records its MessageReceived events. ScriptedTransport is driven by
 * the test: it raises deliveries on demand and records every send. The ClientPair constructor is
 * private, so a pair is created only through StartAsync; DisposeAsync disposes both clients before
 * the signing keys.
 */
namespace Lorrirex.Tests.Messaging;

/// <summary>
/// Alice and Bob signed in on one in-memory hub, each client built as the desktop client builds its
/// session: signed envelopes, server-revision message store, retry service on.
/// </summary>
internal sealed class ClientPair : IAsyncDisposable
{
    /// <summary>
    /// Id of the direct conversation that StartAsync saves for the pair.
    /// </summary>
    public const string ConversationId = "alice-bob";
    /// <summary>
    /// Holds every signing key created in StartClientAsync so DisposeAsync can dispose them after
    /// the clients.
    /// </summary>
    private readonly List<LorrirexSigningKey> _keys = [];

    private ClientPair()
    {
        // Auto-property initializers run before the constructor body, so Conversations is already
        // set when the hub is built over it.
        Hub = new InMemoryMessageHub(Conversations);
    }

    public InMemoryConversationStore Conversations { get; } = new();

    public InMemoryUserStore Users { get; } = new();

    public InMemoryMessageHub Hub { get; }

    /// <summary>
    /// Stays null! until StartAsync assigns it.
    /// </summary>
    public Party Alice { get; private set; } = null!;

    public Party Bob { get; private set; } = null!;

    /// <summary>
    /// Saves the conversation before either client starts, then starts Alice fully before Bob; both
    /// receive the same retryOptions, null included.
    /// </summary>
    public static async Task<ClientPair> StartAsync(MessageRetryOptions? retryOptions = null)
    {
        var pair = new ClientPair();
        var alice = LorrirexUser.Create("Alice", userId: "alice");
        var bob = LorrirexUser.Create("Bob", userId: "bob");
        await pair.Conversations.SaveAsync(new Conversation
        {
            Id = ConversationId,
            Kind = ConversationKind.Direct,
            Title = "Alice and Bob",
            Participants = [new ConversationParticipant { Endpoint = alice.Address }, new ConversationParticipant { Endpoint = bob.Address }],
        });
        pair.Alice = await pair.StartClientAsync(alice, retryOptions);
        pair.Bob = await pair.StartClientAsync(bob, retryOptions);
        return pair;
    }

    private async Task<Party> StartClientAsync(LorrirexUser user, MessageRetryOptions? retryOptions)
    {
        // Each client gets a fresh key, and its public half goes on the device record below.
        var key = LorrirexSigningKey.Create();
        _keys.Add(key);
        // User id "alice" gives device id "alice-device"; the with expression attaches the
        // exported public key.
        var device = LorrirexDevice.Create(user.Id, id: user.Id + "-device") with { PublicKey = key.ExportPublicKey() };
        // The protector signs with this key and resolves other senders' keys through the shared
        // Users store.
        var protector = new SigningMessageProtector(
            key,
            device.Id,
            new UserStorePublicKeyResolver(Users),
            new SigningMessageProtectorOptions { AllowUnsigned = true, AllowUnknownSenders = true, UseLegacyCanonicalForm = true });
        // Binds the transport to the hub under the user's own address.
        var transport = new InMemoryMessageTransport(Hub, user.Address);
        var client = new LorrirexClient(new LorrirexClientOptions
        {
            User = user,
            Device = device,
            Transports = [transport],
            Protector = protector,
            UserStore = Users,
            ConversationStore = Conversations,
            MessageStore = new InMemoryMessageStore(serverRevisions: true),
            RetryOptions = retryOptions,
            EnableRetryService = true,
        });
        await client.StartAsync();
        return new Party(client, transport, protector);
    }

    /// <summary>
    /// Clients go first because their protectors were built with the keys disposed afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Alice.Client.DisposeAsync();
        await Bob.Client.DisposeAsync();
        _keys.ForEach(key => key.Dispose());
    }
}

internal sealed record Party(LorrirexClient Client, InMemoryMessageTransport Transport, SigningMessageProtector Protector)
{
    /// <summary>
    /// The property initializer runs when the Party is created, which happens after the client has
    /// started. Events raised before then are not recorded.
    /// </summary>
    public List<MessageReceivedEventArgs> Received { get; } = Record(Client);

    private static List<MessageReceivedEventArgs> Record(LorrirexClient client)
    {
        var received = new List<MessageReceivedEventArgs>();
        client.MessageReceived += (_, args, _) =>
        {
            // Adds under a lock on the list itself, so a reader that takes the same lock sees a
            // consistent list.
            lock (received)
            {
                received.Add(args);
            }

            return ValueTask.CompletedTask;
        };
        return received;
    }
}

/// <summary>A transport the test feeds by hand, with the delivery arguments a real one would set.</summary>
internal sealed class ScriptedTransport(bool canReachServer) : IMessageTransport
{
    /// <summary>
    /// Every envelope passed to SendAsync, in call order; tests read acknowledgements from it.
    /// </summary>
    public List<MessageEnvelope> Sent { get; } = [];

    /// <summary>
    /// Name and CanReachServer both follow the constructor flag, which is what makes the client
    /// treat this transport as a server link or a peer link.
    /// </summary>
    public string Name => canReachServer ? "scripted-server" : "scripted-peer";

    public TransportCapabilities Capabilities { get; } = new() { TransportName = "scripted", CanReachServer = canReachServer };

    public TransportState State { get; private set; }

    public event AsyncEventHandler<IMessageTransport, MessageReceivedEventArgs>? MessageReceived;

    /// <summary>
    /// The accessors discard handlers, so no state change is ever reported.
    /// </summary>
    public event EventHandler<TransportStateChangedEventArgs>? StateChanged { add { } remove { } }

    /// <summary>
    /// Raises MessageReceived into the subscribed client and returns its task. With no subscriber,
    /// the null-forgiving invoke throws NullReferenceException.
    /// </summary>
    public ValueTask DeliverAsync(MessageReceivedEventArgs args) => MessageReceived!(this, args);

    /// <summary>
    /// State changes only through StartAsync and StopAsync.
    /// </summary>
    public ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        State = TransportState.Started;
        return ValueTask.CompletedTask;
    }

    public ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        State = TransportState.Stopped;
        return ValueTask.CompletedTask;
    }

    public ValueTask SendAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default)
    {
        Sent.Add(envelope);
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
