/*
 * Wraps one registered user for the socket tests. RegisterAsync creates a signing key and
 * registers its public key with the account. ConnectAsync copies the bootstrap into the in-memory
 * stores, then calls StartClientAsync, which builds a transport and a LorrirexClient over those
 * same stores. Events from both are pushed into concurrent queues that tests poll with
 * WaitUntilAsync, and Client and Socket stay null until StartClientAsync has run.
 */
using System.Collections.Concurrent;
using Lorrirex.Tests.Server;

namespace Lorrirex.Tests.Socket;

/// <summary>
/// A user of the in-process stand-in, connected as the desktop client connects: the bootstrap loaded
/// into local stores, then LorrirexClient over WebSocketLorrirexMessageTransport with signed envelopes,
/// a server-revision store, the retry service, and sync through the API client. A replaced socket is
/// not reconnected, as the app's handler decides.
/// </summary>
internal sealed class SocketUser : IAsyncDisposable
{
    /// <summary>
    /// The key is used by the signing protector, shared by SameDevice and disposed with this user.
    /// </summary>
    private readonly LorrirexSigningKey _key;

    private SocketUser(LorrirexApiClient api, LorrirexAuthResponse auth, LorrirexSigningKey key)
    {
        Api = api;
        Auth = auth;
        _key = key;
    }

    public LorrirexApiClient Api { get; }

    public LorrirexAuthResponse Auth { get; }

    public string Id => Auth.User.Id;

    public InMemoryUserStore Users { get; } = new();

    public InMemoryConversationStore Conversations { get; } = new();

    /// <summary>
    /// Server revisions are on here, and the transport's starting sequence is read from this store.
    /// </summary>
    public InMemoryMessageStore Messages { get; } = new(serverRevisions: true);

    /// <summary>
    /// Set by StartClientAsync and null before it, which DisposeAsync checks.
    /// </summary>
    public LorrirexClient Client { get; private set; } = null!;

    public WebSocketLorrirexMessageTransport Socket { get; private set; } = null!;

    public ConcurrentQueue<MessageReceivedEventArgs> Received { get; } = new();

    public ConcurrentQueue<DeliveryReceipt> Receipts { get; } = new();

    public ConcurrentQueue<SyncCompletedEventArgs> Syncs { get; } = new();

    public ConcurrentQueue<WebSocketAuthenticationFailedEventArgs> AuthenticationFailures { get; } = new();

    public ConcurrentQueue<WebSocketClosedByServerEventArgs> Closures { get; } = new();

    public static async Task<SocketUser> RegisterAsync(StandInServer server, string userName)
    {
        var api = server.NewClient();
        var key = LorrirexSigningKey.Create();
        // The public half of the new key is sent with the registration.
        var auth = await api.RegisterAsync(new LorrirexRegisterRequest(userName, userName.ToUpperInvariant(), StandInServer.Password, "test device", key.ExportPublicKey()));
        api.AccessToken = auth.AccessToken;
        return new SocketUser(api, auth, key);
    }

    /// <summary>The same signed-in device in another window: same token and key, stores of its own.</summary>
    public SocketUser SameDevice() => new(Api, Auth, _key);

    public async Task ConnectAsync()
    {
        // Users and devices are saved into Users, which the protector's key resolver reads.
        var bootstrap = await Api.GetBootstrapAsync();
        foreach (var user in bootstrap.Users)
        {
            await Users.SaveUserAsync(user);
        }

        foreach (var device in bootstrap.Devices)
        {
            await Users.SaveDeviceAsync(device);
        }

        foreach (var conversation in bootstrap.Conversations)
        {
            await Conversations.SaveAsync(conversation);
        }

        // The bootstrap's sequence for the client's subscription key is handed on as the server
        // sequence.
        await StartClientAsync(bootstrap.SequenceBySourceEvent[LorrirexClient.SubscriptionKey]);
    }

    public async Task StartClientAsync(long serverSequence = 0)
    {
        // The transport first takes the latest sequence already in local storage;
        // UpdateLatestSequence later applies the server sequence passed in.
        Socket = new WebSocketLorrirexMessageTransport(
            new WebSocketTransportOptions
            {
                UriFactory = Api.CreateWebSocketUri,
                StopOnAuthenticationFailure = false,
                SyncAsync = Api.SyncAsync,
                SyncTracker = new ConversationSyncTracker(),
            },
            Auth.User.Address,
            await Messages.GetLatestSequenceAsync());
        Socket.AuthenticationFailed += (_, args) => AuthenticationFailures.Enqueue(args);
        Socket.SyncCompleted += (_, args) => Syncs.Enqueue(args);
        Socket.ClosedByServer += (_, args) =>
        {
            // A close described as "replaced" turns reconnecting off, while any other close keeps
            // what the server asked for.
            args.Reconnect &= args.Description != "replaced";
            Closures.Enqueue(args);
        };
        Client = new LorrirexClient(new LorrirexClientOptions
        {
            User = Auth.User,
            Device = Auth.Device,
            Transports = [Socket],
            Protector = new SigningMessageProtector(
                _key,
                Auth.Device.Id,
                new UserStorePublicKeyResolver(Users),
                new SigningMessageProtectorOptions { AllowUnsigned = true, AllowUnknownSenders = true, UseLegacyCanonicalForm = true }),
            UserStore = Users,
            ConversationStore = Conversations,
            MessageStore = Messages,
            EnableRetryService = true,
        });
        Client.MessageReceived += (_, args, _) =>
        {
            Received.Enqueue(args);
            return ValueTask.CompletedTask;
        };
        Client.ReceiptReceived += (_, args, _) =>
        {
            Receipts.Enqueue(args.Receipt);
            return ValueTask.CompletedTask;
        };
        // The server sequence is applied after the handlers are attached and before the client
        // starts.
        Socket.UpdateLatestSequence(serverSequence);
        await Client.StartAsync();
    }

    public async Task<string> CreateConversationAsync(ConversationKind kind, params SocketUser[] others)
    {
        // Every conversation gets the same title and differs only in its participants.
        var request = new LorrirexConversationCreateRequest { Kind = kind, Title = "Chat", ParticipantUserIds = others.Select(other => other.Id).ToArray() };
        return (await Api.CreateConversationAsync(request)).Conversations.Single().Id;
    }

    public IEnumerable<MessageEnvelope> ReceivedOfType(string payloadType) =>
        Received.Select(args => args.Envelope).Where(envelope => envelope.PayloadType == payloadType);

    public async ValueTask DisposeAsync()
    {
        // A user that never connected has no client to dispose.
        if (Client is not null)
        {
            await Client.DisposeAsync();
        }

        _key.Dispose();
    }

    /// <summary>Waits for a condition the socket brings about, failing after ten seconds.</summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // The condition is checked every 20 ms, and the test fails only when it is still false
        // once the deadline has passed.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the socket.");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Wraps a synchronous check so it can use the same polling loop.
    /// </summary>
    public static Task WaitUntilAsync(Func<bool> condition) => WaitUntilAsync(() => Task.FromResult(condition()));
}
