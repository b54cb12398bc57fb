using System.Buffers.Text;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lorrirex.Storage.Sqlite;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;

namespace Lorrirex.Client.Services;

/// <summary>
/// The service's state and construction, sign-in and the session's lifetime, and the handlers the
/// live session raises.
/// </summary>
public sealed partial class LorrirexChatService : IAsyncDisposable
{
    private const int HistoryPageSize = 50;
    private const int MaxGapFillPages = 10;
    private const int DirectoryPageSize = 50;
    /// <summary>The most conversations a bootstrap lists; a list this long may be truncated.</summary>
    private const int BootstrapConversationCap = 500;
    private const int InactiveConversationCeiling = 200;
    private const long MaxInlineImageBytes = 8L * 1024 * 1024;
    private const string AttachmentCacheFolder = "attachments";
    private static readonly TimeSpan PeerWorkActivationDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan RecoveryInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TypingSendThrottle = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan LocationShareTickInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan FallbackActivationDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan TypingExpiry = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan MetadataRefreshCooldown = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CatchUpBurstGap = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan CatchUpMaxDuration = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ImageRefetchBackoff = TimeSpan.FromMinutes(1);
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> EmptyReactions =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
    private static readonly SemaphoreSlim InlineImageGate = new(3, 3);
    private static readonly JsonSerializerOptions WebJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly object _stateLock = new();
    private readonly object _timerLock = new();
    private readonly object _catchUpLock = new();
    private readonly object _metadataRefreshLock = new();
    private readonly LorrirexApiClient _apiClient;
    private readonly ISessionStorage _sessionStorage;
    private readonly IBleMeshRadio? _meshRadio;
    private readonly ISsoBrowserAuthenticator _ssoAuthenticator;
    private readonly MessageTimeline _timeline = new();
    private readonly ImagePreviewCache _imagePreviews;
    private readonly SemaphoreSlim _initializationGate = new(1, 1);
    private readonly SemaphoreSlim _bootstrapApplyGate = new(1, 1);
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly Dictionary<string, LorrirexUser> _usersById = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _unreadCounts = new(StringComparer.Ordinal);
    private readonly HashSet<string> _onlineUserIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _polledPresence = new(StringComparer.Ordinal);
    private readonly HashSet<string> _presenceWanted = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, DateTimeOffset>> _typingByConversation = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _lastMarkedReadByConversation = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, long>> _readStates = new(StringComparer.Ordinal);
    private readonly HashSet<string> _isLoadingOlder = new(StringComparer.Ordinal);
    private readonly HashSet<string> _historyExhausted = new(StringComparer.Ordinal);
    private readonly HashSet<string> _hydratedConversations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (long After, long Before)> _historyGaps = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _callConnectedAt = new(StringComparer.Ordinal);
    private readonly HashSet<string> _emittedCallEvents = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, MemberLocation>> _liveLocations = new(StringComparer.Ordinal);
    private readonly HashSet<string> _imageLoadsInFlight = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _imageLoadBackoff = new(StringComparer.Ordinal);
    private readonly List<string> _preClientQueue = [];
    private readonly Dictionary<string, (long Ticket, LorrirexContactEntry? Entry)> _liveContactChanges = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (long Ticket, Conversation? Conversation)> _liveConversationChanges = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _avatarFetches = new(StringComparer.Ordinal);
    // The LAN transport's listen port (LORRIREX_LAN_PORT) and static peers (LORRIREX_LAN_PEERS,
    // "127.0.0.1:port,..."), read once: on this machine peers are found by these, not by broadcast.
    private readonly int _lanListenPort = int.TryParse(Environment.GetEnvironmentVariable("LORRIREX_LAN_PORT"), out var lanPort) ? lanPort : 0;
    private readonly LanStaticPeer[] _lanStaticPeers = (Environment.GetEnvironmentVariable("LORRIREX_LAN_PEERS") ?? string.Empty)
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(System.Net.IPEndPoint.Parse).Select(peer => new LanStaticPeer(peer.Address.ToString(), peer.Port)).ToArray();

    private IConversationStore _conversationStore = null!;
    private IMessageStore _messageStore = null!;
    private IUserStore _userStore = null!;
    private SqliteLorrirexDatabase? _database;
    private SqliteClientMessageStore? _sqliteMessageStore;
    private string? _databasePath;
    private ResumeCursorFile? _resumeCursor;
    private SyncCursorFile? _syncCursorFile;
    private ConversationSyncTracker _syncTracker = new();
    private LorrirexClient? _client;
    private LanMessageTransport? _lanTransport;
    private BleMeshMessageTransport? _meshTransport;
    private SigningMessageProtector? _protector;
    private LorrirexSigningKey? _signingKey;
    private string? _refreshToken;
    private DateTimeOffset? _accessTokenExpiresAt;
    private string? _deviceId;
    private string? _activeConversationId;
    private int _sessionEpoch;
    private int _socketAuthFailures;
    private bool _initialized;
    private bool _bootstrapCompleted;
    private bool _connectivityHooked;
    private bool _plaintextWarningShown;
    private long _bootstrapTicket;
    private long _appliedBootstrapTicket;
    private Timer? _recoveryTimer;
    private Timer? _fallbackTimer;
    private Timer? _locationShareTimer;
    private CancellationTokenSource? _deferredActivation;
    private Task? _metadataRefreshInFlight;
    private DateTimeOffset _lastMetadataRefreshAt;
    private DateTimeOffset _lastTypingSentAt;
    private string? _locationShareConversationId;
    private DateTimeOffset _locationShareUntil;
    private Location? _lastSentFix;
    private DateTimeOffset _lastLocationSentAt;
    private bool _catchUpActive;
    private long _catchUpCursor;
    private DateTimeOffset _catchUpStartedAt;
    private DateTimeOffset _catchUpLastAt;

    public LorrirexChatService(
        LorrirexApiClient apiClient,
        ISessionStorage sessionStorage,
        IBleMeshRadio meshRadio,
        ISsoBrowserAuthenticator ssoAuthenticator)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _sessionStorage = sessionStorage ?? throw new ArgumentNullException(nameof(sessionStorage));
        _meshRadio = meshRadio;
        _ssoAuthenticator = ssoAuthenticator ?? throw new ArgumentNullException(nameof(ssoAuthenticator));
        _imagePreviews = new ImagePreviewCache(maxEntries: 64, maxBytes: 64L * 1024 * 1024);
        _imagePreviews.Evicted += OnImagePreviewEvicted;
        // No account is open yet: in-memory stores until a sign-in opens the account's database.
        CloseLocalStores();
    }

    /// <summary>Raised on every change the UI shows; may fire off the UI thread.</summary>
    public event Action? StateChanged;

    /// <summary>Signals the call UI is to handle (offer, answer, candidates, media state).</summary>
    public event Action<RtcSignalEnvelope>? RtcSignalForUi;

    public bool IsAuthenticated { get; private set; }

    public LorrirexUser? CurrentUser { get; private set; }

    public EndpointAddress? CurrentUserEndpoint => CurrentUser?.Address;

    /// <summary>Known users, sorted by display name.</summary>
    public IReadOnlyList<LorrirexUser> Users { get; private set; } = [];

    public IReadOnlyList<Conversation> Conversations { get; private set; } = [];

    public IReadOnlyList<LorrirexContactEntry> Contacts { get; private set; } = [];

    /// <summary>The one error slot the header, the message list and the sign-in page show.</summary>
    public string? ErrorMessage { get; private set; }

    public bool IsCurrentUserAdmin { get; private set; }

    public LorrirexClientCapabilities Capabilities { get; private set; } = LorrirexClientCapabilities.Default;

    public LorrirexDiscoveryMode DiscoveryMode { get; private set; }

    public IReadOnlyList<IceServerConfig> IceServers { get; private set; } = [];

    /// <summary>True while another window signed in with this device's identity took the socket over.</summary>
    public bool IsSocketReplaced { get; private set; }

    public CallSession? ActiveCall { get; private set; }

    public ICallService? Calls => _client?.Calls;

    public string? ActiveConversationId => _activeConversationId;

    public Conversation? ActiveConversation => ResolveActiveConversation();

    public IReadOnlyList<ChatMessageViewModel> ActiveMessages
    {
        get
        {
            lock (_stateLock)
            {
                return _activeConversationId is { } active ? _timeline.Snapshot(active) : [];
            }
        }
    }

    public ChatMessageViewModel? ReplyTarget { get; private set; }

    /// <summary>Sets the message the next send replies to; null cancels the reply.</summary>
    public void SetReplyTarget(ChatMessageViewModel? message)
    {
        ReplyTarget = message;
        NotifyStateChanged();
    }

    public IReadOnlySet<string> OnlineUserIds
    {
        get
        {
            lock (_stateLock)
            {
                return new HashSet<string>(_onlineUserIds.Concat(_polledPresence.Where(pair => pair.Value).Select(pair => pair.Key)), StringComparer.Ordinal);
            }
        }
    }

    public bool IsUserOnline(string userId)
    {
        lock (_stateLock)
        {
            return _onlineUserIds.Contains(userId) || _polledPresence.GetValueOrDefault(userId);
        }
    }

    public IReadOnlyDictionary<string, int> UnreadCounts
    {
        get
        {
            lock (_stateLock)
            {
                return new Dictionary<string, int>(_unreadCounts, StringComparer.Ordinal);
            }
        }
    }

    /// <summary>The people the sidebar lists: every known user but the signed-in one.</summary>
    public IReadOnlyList<LorrirexUser> ReachableUsers =>
        [.. Users.Where(user => !string.Equals(user.Id, CurrentUser?.Id, StringComparison.Ordinal))];

    /// <summary>Display names of the people typing in the open conversation.</summary>
    public IReadOnlyList<string> TypingUserNames
    {
        get
        {
            var now = DateTimeOffset.UtcNow;
            lock (_stateLock)
            {
                if (_activeConversationId is null || !_typingByConversation.TryGetValue(_activeConversationId, out var typing))
                {
                    return [];
                }

                return [.. typing.Where(pair => pair.Value > now)
                    .Select(pair => _usersById.TryGetValue(pair.Key, out var user) ? user.DisplayName : pair.Key)];
            }
        }
    }

    /// <summary>Any transport is connected: the server's socket, the LAN or the mesh.</summary>
    public bool IsConnected => _client?.Messaging.Transports.Any(transport => transport.State == TransportState.Started) == true;

    /// <summary>A transport that reaches the server is connected.</summary>
    public bool IsServerConnected => _client?.Messaging.Transports.Any(transport =>
        transport.Capabilities.CanReachServer && transport.State == TransportState.Started) == true;

    public string ServerBaseUrl => _apiClient.BaseAddress?.AbsoluteUri ?? string.Empty;

    public bool IsInsecureConnection => _apiClient.BaseAddress?.Scheme == Uri.UriSchemeHttp;

    public bool IsLoadingOlder
    {
        get
        {
            lock (_stateLock)
            {
                return _activeConversationId is { } active && _isLoadingOlder.Contains(active);
            }
        }
    }

    public bool IsHistoryExhausted
    {
        get
        {
            lock (_stateLock)
            {
                return _activeConversationId is { } active && _historyExhausted.Contains(active);
            }
        }
    }

    /// <summary>The server lists everyone in its directory; otherwise people are reached as contacts.</summary>
    public bool ListsEveryone => DiscoveryMode == LorrirexDiscoveryMode.Directory;

    /// <summary>The server the sign-in page starts with: the last one used, else the configured one.</summary>
    public async ValueTask<string> GetLoginServerUrlAsync() =>
        await _sessionStorage.LoadLastServerUrlAsync().ConfigureAwait(false)
        ?? _apiClient.BaseAddress?.AbsoluteUri
        ?? LorrirexClientDefaults.ServerUrl;

    /// <summary>
    /// What the server at <paramref name="serverUrl"/> allows at sign-in. Never null: an unreachable
    /// or unreadable server answers with the defaults (registration open, no SSO).
    /// </summary>
    public async ValueTask<LorrirexServerConfigResponse> GetServerConfigAsync(string serverUrl)
    {
        var defaults = new LorrirexServerConfigResponse(true, false, null);
        if (IsAuthenticated || !Uri.TryCreate(serverUrl?.Trim(), UriKind.Absolute, out var server))
        {
            return defaults;
        }

        try
        {
            _apiClient.BaseAddress = server;
            return await _apiClient.GetServerConfigAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            return defaults;
        }
    }

    /// <summary>Signs in (or registers) with a user name and password, then starts the session.</summary>
    public ValueTask<bool> LoginAsync(string serverUrl, string userName, string password, bool register, string? displayName, CancellationToken cancellationToken = default) =>
        SignInAsync(serverUrl, publicKey => register
            ? _apiClient.RegisterAsync(new LorrirexRegisterRequest(userName.Trim(), displayName ?? userName.Trim(), password, DeviceInfo.Current.Name, publicKey), cancellationToken)
            : _apiClient.LoginAsync(new LorrirexLoginRequest(userName.Trim(), password, null, DeviceInfo.Current.Name, publicKey), cancellationToken),
            cancellationToken);

    /// <summary>Signs in through the server's identity provider in the system browser.</summary>
    public ValueTask<bool> LoginWithSsoAsync(string serverUrl, CancellationToken cancellationToken = default) =>
        SignInAsync(serverUrl, async publicKey =>
        {
            var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            var result = await _ssoAuthenticator.AuthenticateAsync(callback => _apiClient.CreateOidcStartUri(callback, challenge), cancellationToken).ConfigureAwait(false);
            return result.Code is { } code
                ? await _apiClient.ExchangeOidcCodeAsync(new LorrirexOidcExchangeRequest(code, null, DeviceInfo.Current.Name, publicKey, verifier), cancellationToken).ConfigureAwait(false)
                : throw new InvalidOperationException(result.Error ?? "Sign-in did not complete.");
        }, cancellationToken);

    /// <summary>
    /// Points the API at the server, authenticates with a new device key, stores the session and
    /// starts it. The server's refusal lands in <see cref="ErrorMessage"/>.
    /// </summary>
    private async ValueTask<bool> SignInAsync(string serverUrl, Func<string, ValueTask<LorrirexAuthResponse>> authenticate, CancellationToken cancellationToken)
    {
        ErrorMessage = null;
        if (!Uri.TryCreate(serverUrl?.Trim(), UriKind.Absolute, out var server))
        {
            ErrorMessage = "Enter the server's address, for example https://chat.example.com.";
            NotifyStateChanged();
            return false;
        }

        _apiClient.BaseAddress = server;
        using var signingKey = LorrirexSigningKey.Create();
        LorrirexAuthResponse auth;
        try
        {
            auth = await authenticate(signingKey.ExportPublicKey()).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            ErrorMessage = exception.Message;
            NotifyStateChanged();
            return false;
        }

        await _sessionStorage.SaveAsync(new LorrirexSessionData(
            _apiClient.BaseAddress!.AbsoluteUri,
            auth.AccessToken,
            auth.User.Id,
            auth.User.UserName ?? auth.User.Id,
            auth.Device.Id,
            signingKey.ExportPrivateKey(),
            auth.RefreshToken)).ConfigureAwait(false);
        _accessTokenExpiresAt = auth.ExpiresAt;
        CurrentUser = auth.User;
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        return IsAuthenticated;
    }

    /// <summary>
    /// Loads the stored session's signing key, opens the account's local stores and takes the
    /// signed-in user from the cache (or from the session until the bootstrap brings the record).
    /// </summary>
    private async Task EnsureUserKeysAsync(CancellationToken cancellationToken)
    {
        var session = await _sessionStorage.LoadAsync().ConfigureAwait(false);
        _apiClient.BaseAddress = new Uri(session.ServerUrl);
        _signingKey ??= LorrirexSigningKey.FromPrivateKey(session.SigningKeyPkcs8);
        if (_database is null && await ClientStoreFactory.OpenAsync(session.ServerUrl, session.UserId, cancellationToken).ConfigureAwait(false) is { } stores)
        {
            _database = stores.Database;
            _conversationStore = stores.Conversations;
            _messageStore = _sqliteMessageStore = stores.Messages;
            _userStore = stores.Users;
            _databasePath = stores.DatabasePath;
            _resumeCursor = new ResumeCursorFile(_databasePath, () =>
                _client?.Messaging.Transports.OfType<WebSocketLorrirexMessageTransport>().FirstOrDefault()?.LastSequence);
        }

        CurrentUser = await _userStore.GetUserAsync(session.UserId, cancellationToken).ConfigureAwait(false)
            ?? (string.Equals(CurrentUser?.Id, session.UserId, StringComparison.Ordinal)
                ? CurrentUser
                : LorrirexUser.Create(session.UserName, session.UserName, userId: session.UserId));
        IsAuthenticated = true;
    }

    /// <summary>Stops the session: timers, location sharing and the client with its transports.</summary>
    private async Task TearDownClientAsync()
    {
        Interlocked.Increment(ref _sessionEpoch);
        _initialized = false;
        _bootstrapCompleted = false;
        CancelDeferredActivation();
        CancelFallbackActivation();
        StopRecoveryTimer();
        StopLocationSharingCore();
        await DiscardClientAsync().ConfigureAwait(false);
        IsSocketReplaced = false;
        ActiveCall = null;
    }

    /// <summary>Unsubscribes and disposes a client (by default the current one).</summary>
    private async Task DiscardClientAsync(LorrirexClient? client = null)
    {
        client ??= _client;
        if (client is null)
        {
            return;
        }

        if (Interlocked.CompareExchange(ref _client, null, client) == client)
        {
            _lanTransport = null;
            _meshTransport = null;
            _protector = null;
        }

        UnsubscribeClient(client);
        try
        {
            await client.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
            // A transport that fails to close cleanly is gone all the same.
        }
    }

    /// <summary>Forgets the stored session and everything that belongs to it in memory.</summary>
    private async Task ClearSessionAsync()
    {
        await _sessionStorage.ClearAsync().ConfigureAwait(false);
        _apiClient.AccessToken = null;
        _refreshToken = null;
        _accessTokenExpiresAt = null;
        _signingKey?.Dispose();
        _signingKey = null;
        IsAuthenticated = false;
        CloseLocalStores();
        ResetLocalState();
    }

    /// <summary>
    /// Trades the refresh token for new tokens once, however many callers found the access token
    /// refused. Rejected: the server refused the refresh token (or none is held).
    /// </summary>
    private async ValueTask<RefreshOutcome> RefreshSessionAsync(string? refusedToken)
    {
        await _refreshGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!string.Equals(_apiClient.AccessToken, refusedToken, StringComparison.Ordinal))
            {
                return _apiClient.AccessToken is null ? RefreshOutcome.Rejected : RefreshOutcome.Refreshed;
            }

            if (_refreshToken is not { } refreshToken)
            {
                return RefreshOutcome.Rejected;
            }

            LorrirexAuthResponse? auth;
            try
            {
                auth = await _apiClient.RefreshAsync(refreshToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                return RefreshOutcome.Unavailable;
            }

            if (auth is null)
            {
                return RefreshOutcome.Rejected;
            }

            _apiClient.AccessToken = auth.AccessToken;
            _accessTokenExpiresAt = auth.ExpiresAt;
            _refreshToken = auth.RefreshToken ?? refreshToken;
            if (await _sessionStorage.LoadAsync().ConfigureAwait(false) is { } stored)
            {
                await _sessionStorage.SaveAsync(stored with { AccessToken = auth.AccessToken, RefreshToken = _refreshToken }).ConfigureAwait(false);
            }

            return RefreshOutcome.Refreshed;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// The server refused the access token: refresh it, and when the refresh token is refused too the
    /// session is over and is signed out here.
    /// </summary>
    private async Task<RefreshOutcome> HandleUnauthorizedAsync(string? refusedToken = null)
    {
        if (!IsAuthenticated)
        {
            return RefreshOutcome.Rejected;
        }

        var outcome = await RefreshSessionAsync(refusedToken ?? _apiClient.AccessToken).ConfigureAwait(false);
        if (outcome == RefreshOutcome.Rejected && IsAuthenticated)
        {
            await TearDownClientAsync().ConfigureAwait(false);
            await ClearSessionAsync().ConfigureAwait(false);
            ErrorMessage = "Your session has ended. Sign in again.";
            NotifyStateChanged();
        }

        return outcome;
    }

    /// <summary>Runs an API call; a refused access token is refreshed and the call tried once more.</summary>
    private async ValueTask<T> WithAuthRetryAsync<T>(Func<ValueTask<T>> call)
    {
        var token = _apiClient.AccessToken;
        try
        {
            return await call().ConfigureAwait(false);
        }
        catch (LorrirexUnauthorizedException) when (IsAuthenticated)
        {
            if (await HandleUnauthorizedAsync(token).ConfigureAwait(false) != RefreshOutcome.Refreshed)
            {
                throw;
            }
        }

        return await call().ConfigureAwait(false);
    }

    private async ValueTask WithAuthRetryAsync(Func<ValueTask> call) =>
        await WithAuthRetryAsync(async () =>
        {
            await call().ConfigureAwait(false);
            return true;
        }).ConfigureAwait(false);

    /// <summary>
    /// Runs an API call with <see cref="WithAuthRetryAsync{T}(Func{ValueTask{T}})"/>; a failure
    /// returns <paramref name="fallback"/> and, when <paramref name="surfaceErrors"/>, shows
    /// <paramref name="failureMessage"/> with the server's reason.
    /// </summary>
    private async ValueTask<T> RunApiAsync<T>(Func<ValueTask<T>> call, string failureMessage, T fallback, bool surfaceErrors)
    {
        try
        {
            return await WithAuthRetryAsync(call).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            if (surfaceErrors)
            {
                ErrorMessage = failureMessage + " " + exception.Message;
                NotifyStateChanged();
            }

            return fallback;
        }
    }

    /// <summary>
    /// Runs a conversation call that answers with a bootstrap and applies that answer. Returns
    /// <paramref name="fallback"/> when the server refuses, with the reason shown.
    /// </summary>
    private async ValueTask<bool> TryRunConversationOperationAsync(
        Func<ValueTask<LorrirexBootstrapResponse>> operation,
        string failure,
        CancellationToken cancellationToken,
        bool fallback)
    {
        var ticket = NextBootstrapTicket();
        var bootstrap = await RunApiAsync<LorrirexBootstrapResponse?>(async () => await operation().ConfigureAwait(false), failure, null, surfaceErrors: true).ConfigureAwait(false);
        if (bootstrap is null)
        {
            return fallback;
        }

        await ApplyBootstrapAsync(bootstrap, ticket, _activeConversationId, cancellationToken).ConfigureAwait(false);
        NotifyStateChanged();
        return true;
    }

    public async ValueTask CreateConversationAsync(
        ConversationKind kind,
        string? title,
        string? topic,
        IReadOnlyList<string> participantUserIds,
        IReadOnlyList<string> newContactNames,
        CancellationToken cancellationToken = default)
    {
        var known = Conversations.Select(conversation => conversation.Id).ToHashSet(StringComparer.Ordinal);
        var request = new LorrirexConversationCreateRequest
        {
            Kind = kind,
            Title = title,
            Topic = topic,
            ParticipantUserIds = participantUserIds,
            NewContactNames = newContactNames
        };
        if (!await TryRunConversationOperationAsync(() => _apiClient.CreateConversationAsync(request, cancellationToken), "Could not create the conversation.", cancellationToken, false).ConfigureAwait(false))
        {
            return;
        }

        // The new conversation opens; a direct message that already existed opens instead.
        var created = Conversations.FirstOrDefault(conversation => !known.Contains(conversation.Id))
            ?? Conversations.FirstOrDefault(conversation => kind == ConversationKind.Direct && conversation.Kind == ConversationKind.Direct
                && participantUserIds.Contains(DirectPeer(conversation)?.Endpoint.Id));
        if (created is not null)
        {
            SelectConversation(created.Id);
        }
    }

    public ValueTask<bool> InviteParticipantAsync(string conversationId, string? userId, string? newContactName, CancellationToken cancellationToken = default) =>
        TryRunConversationOperationAsync(
            () => _apiClient.InviteParticipantAsync(conversationId, new LorrirexParticipantInviteRequest
            {
                ConversationId = conversationId,
                ParticipantUserId = userId,
                NewContactName = newContactName
            }, cancellationToken),
            "Could not add the participant.",
            cancellationToken,
            false);

    public ValueTask<bool> RemoveParticipantAsync(string conversationId, string userId, CancellationToken cancellationToken = default) =>
        TryRunConversationOperationAsync(() => _apiClient.RemoveParticipantAsync(conversationId, userId, cancellationToken), "Could not remove the participant.", cancellationToken, false);

    public ValueTask<bool> UpdateParticipantRoleAsync(string conversationId, string userId, ConversationRole role, CancellationToken cancellationToken = default) =>
        TryRunConversationOperationAsync(() => _apiClient.UpdateParticipantRoleAsync(conversationId, userId, role, cancellationToken), "Could not change the role.", cancellationToken, false);

    public ValueTask<bool> LeaveConversationAsync(string conversationId, CancellationToken cancellationToken = default) =>
        TryRunConversationOperationAsync(() => _apiClient.LeaveConversationAsync(conversationId, cancellationToken), "Could not leave the conversation.", cancellationToken, false);

    public ValueTask<bool> DeleteConversationAsync(string conversationId, CancellationToken cancellationToken = default) =>
        TryRunConversationOperationAsync(() => _apiClient.DeleteConversationAsync(conversationId, cancellationToken), "Could not delete the conversation.", cancellationToken, false);

    /// <summary>Deletes one of the user's own messages: at once here, then for everyone.</summary>
    public async ValueTask DeleteMessageAsync(string messageId, CancellationToken cancellationToken = default)
    {
        if (_client is not { } client || FindMessage(messageId) is not { IsMine: true } message)
        {
            return;
        }

        ApplyDelete(messageId);
        NotifyStateChanged();
        await SendControlAsync(() => client.SendDeleteAsync(message.ConversationId, messageId, cancellationToken), "Could not delete the message.").ConfigureAwait(false);
    }

    /// <summary>Replaces the text of one of the user's own messages, here and for everyone.</summary>
    public async ValueTask EditMessageAsync(string messageId, string newText, CancellationToken cancellationToken = default)
    {
        if (_client is not { } client || string.IsNullOrWhiteSpace(newText) || FindMessage(messageId) is not { IsMine: true } message)
        {
            return;
        }

        ApplyEdit(messageId, newText.Trim(), DateTimeOffset.UtcNow);
        NotifyStateChanged();
        await SendControlAsync(() => client.SendEditAsync(message.ConversationId, messageId, newText.Trim(), cancellationToken), "Could not edit the message.").ConfigureAwait(false);
    }

    private async Task SendReactionControlAsync(string messageId, string emoji, bool remove, CancellationToken cancellationToken)
    {
        if (_client is { } client && FindMessage(messageId) is { } message)
        {
            await SendControlAsync(() => client.SendReactionAsync(message.ConversationId, messageId, emoji, remove, cancellationToken), "Could not send the reaction.").ConfigureAwait(false);
        }
    }

    /// <summary>Sends a control message; one that found no transport is queued and sent later.</summary>
    private async Task SendControlAsync(Func<ValueTask<MessageEnvelope>> send, string failureMessage)
    {
        try
        {
            await send().ConfigureAwait(false);
        }
        catch (NoTransportAvailableException)
        {
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or WebSocketException or TaskCanceledException or ArgumentException)
        {
            ReportClientError(failureMessage + " " + exception.Message);
        }
    }

    /// <summary>Calls the other members of the open conversation.</summary>
    public async ValueTask StartCallAsync(bool video, CancellationToken cancellationToken = default)
    {
        if (_client is not { } client || ActiveConversationId is not { } conversationId)
        {
            return;
        }

        try
        {
            ActiveCall = await client.StartCallAsync(conversationId, video ? CallOptions.AudioVideo() : CallOptions.AudioOnly(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or WebSocketException)
        {
            ErrorMessage = "Could not start the call. " + exception.Message;
        }

        NotifyStateChanged();
    }

    public async ValueTask UploadAvatarAsync(Stream content, string fileName, string contentType, CancellationToken cancellationToken = default)
    {
        await RunApiAsync(async () =>
        {
            await ApplyUpdatedUserAsync(await _apiClient.UploadAvatarAsync(content, fileName, contentType, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            return true;
        }, "Could not upload the picture.", false, surfaceErrors: true).ConfigureAwait(false);
        NotifyStateChanged();
    }

    public async ValueTask RemoveAvatarAsync(CancellationToken cancellationToken = default)
    {
        await RunApiAsync(async () =>
        {
            await ApplyUpdatedUserAsync(await _apiClient.RemoveAvatarAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            return true;
        }, "Could not remove the picture.", false, surfaceErrors: true).ConfigureAwait(false);
        NotifyStateChanged();
    }

    /// <summary>Changes the signed-in user's display name; false when the server refused.</summary>
    public async ValueTask<bool> UpdateProfileAsync(string displayName, CancellationToken cancellationToken = default)
    {
        var saved = await RunApiAsync(async () =>
        {
            await ApplyUpdatedUserAsync(await _apiClient.UpdateProfileAsync(new LorrirexProfileUpdateRequest(displayName), cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            return true;
        }, "Could not save your profile.", false, surfaceErrors: true).ConfigureAwait(false);
        NotifyStateChanged();
        return saved;
    }

    /// <summary>A user's display name, or the id when the user is unknown here.</summary>
    public string DisplayNameOf(string userId)
    {
        lock (_stateLock)
        {
            return _usersById.TryGetValue(userId, out var user) ? user.DisplayName : userId;
        }
    }

    /// <summary>Takes user records fetched elsewhere (the admin pages) into the known users.</summary>
    public void LearnUsers(IEnumerable<LorrirexUser> users)
    {
        lock (_stateLock)
        {
            foreach (var user in users)
            {
                _usersById[user.Id] = WithKnownAvatar(user);
            }
        }
    }

    /// <summary>An admin changed the server's creation policies: this user's abilities follow.</summary>
    public void ApplyGlobalSettings(LorrirexGlobalSettings settings)
    {
        Capabilities = new LorrirexClientCapabilities(
            IsCurrentUserAdmin || settings.ChannelCreation == CreationPolicy.Everyone,
            IsCurrentUserAdmin || settings.GroupCreation == CreationPolicy.Everyone);
        NotifyStateChanged();
    }

    /// <summary>Runs an admin API call with this session's token (refreshed when refused).</summary>
    public ValueTask<T> RunAdminCallAsync<T>(Func<LorrirexApiClient, ValueTask<T>> call) =>
        WithAuthRetryAsync(() => call(_apiClient));

    /// <summary>A page of the server's directory for the people pickers; null when it failed.</summary>
    internal ValueTask<LorrirexDirectoryPage?> GetDirectoryPageAsync(string? query, string? cursor, CancellationToken cancellationToken) =>
        RunApiAsync<LorrirexDirectoryPage?>(async () => await _apiClient.GetDirectoryAsync(query, cursor, DirectoryPageSize, cancellationToken).ConfigureAwait(false), "Could not search the directory.", null, surfaceErrors: false);

    /// <summary>
    /// Pages in the hole a bootstrap left between the cached history and its own messages. False
    /// when no hole is recorded or the server could not be asked.
    /// </summary>
    private async Task<bool> FillStoredHistoryGapAsync(string conversationId, CancellationToken cancellationToken)
    {
        (long After, long Before) gap;
        lock (_stateLock)
        {
            if (!_historyGaps.TryGetValue(conversationId, out gap))
            {
                return false;
            }
        }

        try
        {
            await FillHistoryGapAsync(conversationId, gap.After, gap.Before).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Redraws the open conversation after its window changed, and marks what it shows read.</summary>
    private Task RefreshVisibleTimelineAsync(string conversationId, CancellationToken cancellationToken)
    {
        if (string.Equals(conversationId, _activeConversationId, StringComparison.Ordinal))
        {
            lock (_stateLock)
            {
                _hydratedConversations.Add(conversationId);
            }

            MarkConversationRead(conversationId);
            NotifyStateChanged();
        }

        return Task.CompletedTask;
    }

    /// <summary>Sends the read mark the open conversation still owes (one lost while offline).</summary>
    private Task DrainUnreadAcksAsync(CancellationToken cancellationToken)
    {
        if (_activeConversationId is { } active)
        {
            MarkConversationRead(active);
        }

        return Task.CompletedTask;
    }

    /// <summary>Signs and sends the messages written before the client existed.</summary>
    private async Task FlushPreClientQueueAsync(LorrirexClient client, SigningMessageProtector protector)
    {
        string[] queued;
        lock (_stateLock)
        {
            queued = [.. _preClientQueue];
            _preClientQueue.Clear();
        }

        foreach (var messageId in queued)
        {
            try
            {
                if (await _messageStore.GetAsync(messageId).ConfigureAwait(false) is { } stored)
                {
                    await _messageStore.SaveAsync(stored with { Envelope = await protector.ProtectAsync(stored.Envelope).ConfigureAwait(false) }).ConfigureAwait(false);
                    await client.Messaging.ResendAsync(messageId).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is SqliteException or InvalidOperationException)
            {
                // The retry service sends it later.
            }
        }
    }

    /// <summary>
    /// After the first paint: opens the active conversation's history and marks it read, as
    /// selecting it would.
    /// </summary>
    private void ScheduleDeferredActivation()
    {
        CancelDeferredActivation();
        var cancellation = new CancellationTokenSource();
        _deferredActivation = cancellation;
        _ = RunAsync();

        async Task RunAsync()
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(300), cancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            if (_activeConversationId is { } active)
            {
                MarkConversationRead(active);
                await EnsureConversationLoadedAsync(active).ConfigureAwait(false);
            }
        }
    }

    private void CancelDeferredActivation() => Interlocked.Exchange(ref _deferredActivation, null)?.Cancel();

    /// <summary>Warns once when the session could only be stored unencrypted.</summary>
    private Task WarnIfUnprotectedContentAsync()
    {
        if (!_plaintextWarningShown && _sessionStorage.StorageMode == SessionStorageMode.PlaintextFallback)
        {
            _plaintextWarningShown = true;
            ErrorMessage = "This device has no secure storage, so your sign-in is kept unencrypted.";
            NotifyStateChanged();
        }

        return Task.CompletedTask;
    }

    /// <summary>The next recovery attempt runs after <paramref name="interval"/>, then on the usual period.</summary>
    private void AdoptRecoveryInterval(TimeSpan interval)
    {
        lock (_timerLock)
        {
            _recoveryTimer?.Change(interval, RecoveryInterval);
        }
    }

    /// <summary>One tick of location sharing: sends the current fix, and ends the share when its time is up.</summary>
    private async Task LocationShareTickAsync()
    {
        if (_client is not { } client || _locationShareConversationId is not { } conversationId || CurrentUser is not { } me)
        {
            return;
        }

        if (DateTimeOffset.UtcNow >= _locationShareUntil)
        {
            StopLocationSharing();
            return;
        }

        try
        {
            var fix = await Geolocation.Default.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(8))).ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;
            // An unchanged position is sent again only before the last notice expires.
            if (fix is null || (_lastSentFix is { } last && last.Latitude == fix.Latitude && last.Longitude == fix.Longitude && now - _lastLocationSentAt < TimeSpan.FromMinutes(1)))
            {
                return;
            }

            _lastSentFix = fix;
            _lastLocationSentAt = now;
            await client.SendLocationAsync(new LocationNotice(conversationId, me.Id, fix.Latitude, fix.Longitude, fix.Accuracy ?? 0, now, _locationShareUntil)).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Best effort: the next tick tries again.
        }
    }

    /// <summary>Fetches a user's avatar image once per version and shows it.</summary>
    private async Task FetchAvatarAsync(string userId, string version)
    {
        try
        {
            if (await WithAuthRetryAsync(() => _apiClient.GetUserAvatarAsync(userId, version)).ConfigureAwait(false) is not { } bytes)
            {
                return;
            }

            var avatar = Convert.ToBase64String(bytes);
            lock (_stateLock)
            {
                if (_usersById.TryGetValue(userId, out var user) && user.AvatarVersion == version)
                {
                    _usersById[userId] = user with { AvatarBase64 = avatar };
                }
            }

            if (CurrentUser is { } me && me.Id == userId && me.AvatarVersion == version)
            {
                CurrentUser = me with { AvatarBase64 = avatar };
            }

            NotifyStateChanged();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // The letter avatar stays; this version is not asked for again.
        }
    }

    /// <summary>Keeps an avatar image already fetched for the same version. Caller holds the state lock.</summary>
    private LorrirexUser WithKnownAvatar(LorrirexUser user) =>
        user.AvatarBase64 is null
        && _usersById.TryGetValue(user.Id, out var known)
        && known.AvatarBase64 is { } avatar
        && known.AvatarVersion == user.AvatarVersion
            ? user with { AvatarBase64 = avatar }
            : user;

    /// <summary>
    /// Seeds the sync cursors: first those a previous run left next to the database, then the
    /// bootstrap's revision for each conversation not tracked yet.
    /// </summary>
    private void SeedSyncCursors(LorrirexBootstrapResponse bootstrap, IReadOnlyList<Conversation> conversations)
    {
        if (_syncCursorFile is null && _databasePath is not null)
        {
            _syncCursorFile = new SyncCursorFile(_databasePath, _syncTracker);
            _syncTracker.Seed(_syncCursorFile.Load());
            _syncTracker.CursorsChanged += _syncCursorFile.MarkChanged;
        }

        _syncTracker.Seed(conversations.Select(conversation =>
            KeyValuePair.Create(conversation.Id, bootstrap.ConversationRevisions.GetValueOrDefault(conversation.Id))));
    }

    /// <summary>Writes the sync cursors out and forgets them with the account's database.</summary>
    private void CloseSyncCursors()
    {
        if (_syncCursorFile is { } file)
        {
            _syncTracker.CursorsChanged -= file.MarkChanged;
            file.Flush();
            _syncCursorFile = null;
        }

        _syncTracker = new ConversationSyncTracker();
    }

    /// <summary>Before each socket connect: a token about to expire is refreshed first.</summary>
    private async ValueTask EnsureFreshSocketTokenAsync(CancellationToken cancellationToken)
    {
        if (_accessTokenExpiresAt is { } expiresAt && expiresAt - DateTimeOffset.UtcNow < TimeSpan.FromMinutes(1))
        {
            await RefreshSessionAsync(_apiClient.AccessToken).ConfigureAwait(false);
        }
    }

    private ValueTask<LorrirexSyncResponse> SyncWithServerAsync(LorrirexSyncRequest request, CancellationToken cancellationToken) =>
        WithAuthRetryAsync(() => _apiClient.SyncAsync(request, cancellationToken));

    private void OnSocketAuthenticationFailed(object? sender, WebSocketAuthenticationFailedEventArgs args)
    {
        Interlocked.Increment(ref _socketAuthFailures);
        _ = HandleUnauthorizedAsync();
    }

    /// <summary>A socket replaced by another window of this device stays closed until the user reconnects here.</summary>
    private void OnSocketClosedByServer(object? sender, WebSocketClosedByServerEventArgs args)
    {
        if (args.Description?.Contains("replaced", StringComparison.OrdinalIgnoreCase) == true)
        {
            args.Reconnect = false;
            IsSocketReplaced = true;
            NotifyStateChanged();
        }
    }

    /// <summary>After a catch-up sync: conversations gone from the server go here too; unlisted ones are fetched.</summary>
    private void OnSyncCompleted(object? sender, SyncCompletedEventArgs args)
    {
        _ = ApplySyncOutcomeAsync(args);
    }

    private async Task ApplySyncOutcomeAsync(SyncCompletedEventArgs args)
    {
        foreach (var conversationId in args.Gone)
        {
            _syncTracker.Forget(conversationId);
            RecordLiveConversationChange(conversationId, null);
            await DeleteConversationLocallyAsync(conversationId, CancellationToken.None).ConfigureAwait(false);
        }

        if (args.Unlisted.Count > 0)
        {
            try
            {
                await RefreshMetadataAsync(throttle: false).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                // The next bootstrap lists them.
            }
        }

        NotifyStateChanged();
    }

    /// <summary>
    /// Every envelope the transports deliver: chat messages join the timeline (and count as unread or
    /// notify); notices and control messages go to the matching Apply step.
    /// </summary>
    private async ValueTask OnMessageReceivedAsync(LorrirexMessagingClient sender, MessageReceivedEventArgs args, CancellationToken cancellationToken = default)
    {
        var envelope = args.Envelope;
        switch (envelope.PayloadType)
        {
            case LorrirexPayloadTypes.Presence:
                ApplyPresence(envelope);
                return;
            case LorrirexPayloadTypes.Typing:
                ApplyTyping(envelope);
                // Redrawn once the notice has expired, so the typing line goes away on its own.
                _ = Task.Delay(TypingExpiry).ContinueWith(_ => NotifyStateChanged(), TaskScheduler.Default);
                return;
            case LorrirexPayloadTypes.Read when TryGetJsonPayload<ReadNotice>(envelope) is { } read:
                ApplyReadNotice(read);
                break;
            case LorrirexPayloadTypes.Delete when TryGetJsonPayload<MessageDeleteRequest>(envelope) is { } delete:
                ApplyDelete(delete.TargetMessageId);
                break;
            case LorrirexPayloadTypes.Edit when TryGetJsonPayload<MessageEditRequest>(envelope) is { } edit:
                ApplyEdit(edit.TargetMessageId, edit.NewText, envelope.CreatedAt);
                break;
            case LorrirexPayloadTypes.Reaction when TryGetJsonPayload<MessageReactionRequest>(envelope) is { } reaction:
                ApplyReaction(reaction.TargetMessageId, reaction.Emoji, ResolveSender(envelope).Id, reaction.Remove);
                break;
            case LorrirexPayloadTypes.Location when TryGetJsonPayload<LocationNotice>(envelope) is { } location:
                ApplyLocation(location);
                break;
            case LorrirexPayloadTypes.ConversationChanged when TryGetJsonPayload<ConversationChangeNotice>(envelope) is { } change:
                await ApplyConversationChangeAsync(change, cancellationToken).ConfigureAwait(false);
                break;
            case LorrirexPayloadTypes.ContactChanged when TryGetJsonPayload<ContactChangeNotice>(envelope) is { } contact:
                ApplyContactChange(contact.UserId, contact.Contact);
                break;
            case LorrirexPayloadTypes.SendFailure when TryGetJsonPayload<SendFailureNotice>(envelope) is { } failure:
                MarkViewModelFailed(failure.MessageId);
                await SafeUpdateStoredStatusAsync(failure.MessageId, DeliveryStatus.Failed, cancellationToken).ConfigureAwait(false);
                ErrorMessage = "A message was not delivered. " + failure.Error;
                break;
            default:
                if (LorrirexControlPayloads.IsControl(envelope.PayloadType))
                {
                    return;
                }

                AddIncomingMessage(args);
                if (CurrentUser is { } me && envelope.Sender.IsSameEndpoint(me.Address) && args.Sequence > 0)
                {
                    // The server has this device's own message: nothing is owed to it any more.
                    await ClearServerSyncFlagAsync(envelope.MessageId, cancellationToken).ConfigureAwait(false);
                }

                break;
        }

        NotifyStateChanged();
    }

    /// <summary>Adds a received chat message: unread or read at once, and announced when it is new.</summary>
    private void AddIncomingMessage(MessageReceivedEventArgs args)
    {
        var envelope = args.Envelope;
        var mine = CurrentUser is { } me && envelope.Sender.IsSameEndpoint(me.Address);
        bool isNew;
        lock (_stateLock)
        {
            isNew = !_timeline.Contains(envelope.MessageId);
        }

        var message = AddOrUpdateMessage(
            envelope,
            args.Sequence > 0 ? args.Sequence : null,
            args.SourceTransport ?? "websocket",
            mine ? DeliveryStatus.Received : DeliveryStatus.Delivered);
        if (!isNew || mine || args.IsUpdate)
        {
            return;
        }

        if (string.Equals(envelope.ConversationId, _activeConversationId, StringComparison.Ordinal))
        {
            MarkConversationRead(envelope.ConversationId);
        }
        else
        {
            lock (_stateLock)
            {
                _unreadCounts[envelope.ConversationId] = _unreadCounts.GetValueOrDefault(envelope.ConversationId) + 1;
            }
        }

        if (!IsCatchUpDelivery(args.SourceTransport ?? string.Empty, args.Sequence))
        {
            var conversation = Conversations.FirstOrDefault(candidate => string.Equals(candidate.Id, envelope.ConversationId, StringComparison.Ordinal));
            MessageArrived?.Invoke(new MessageNotice(
                envelope.ConversationId,
                DisplayTitle(envelope.ConversationId),
                envelope.MessageId,
                message.SenderUserId ?? envelope.Sender.Id,
                message.AuthorName,
                message.Content,
                CurrentUser?.UserName is { } userName && MessageMarkup.MentionsUser(message.Content, userName),
                conversation?.Kind == ConversationKind.Direct));
        }
    }

    /// <summary>A member's live location, kept until their share ends.</summary>
    private void ApplyLocation(LocationNotice notice)
    {
        if (string.Equals(notice.UserId, CurrentUser?.Id, StringComparison.Ordinal))
        {
            return;
        }

        lock (_stateLock)
        {
            if (!_liveLocations.TryGetValue(notice.ConversationId, out var members))
            {
                members = new Dictionary<string, MemberLocation>(StringComparer.Ordinal);
                _liveLocations[notice.ConversationId] = members;
            }

            members[notice.UserId] = new MemberLocation(notice.UserId, notice.Latitude, notice.Longitude, notice.AccuracyMeters, notice.At, DateTimeOffset.UtcNow, notice.SharingUntil);
        }
    }

    /// <summary>
    /// A conversation changed on the server: one this user left or lost goes away here, any other
    /// replaces (or joins) the list.
    /// </summary>
    private async ValueTask ApplyConversationChangeAsync(ConversationChangeNotice change, CancellationToken cancellationToken)
    {
        var conversation = change.Conversation;
        var gone = change.ChangeType == "deleted" || CurrentUser is not { } me || !conversation.HasActiveParticipant(me.Address);
        RecordLiveConversationChange(conversation.Id, gone ? null : conversation);
        if (gone)
        {
            _syncTracker.Forget(conversation.Id);
            await DeleteConversationLocallyAsync(conversation.Id, cancellationToken).ConfigureAwait(false);
            return;
        }

        Conversations = Conversations.Any(existing => string.Equals(existing.Id, conversation.Id, StringComparison.Ordinal))
            ? [.. Conversations.Select(existing => string.Equals(existing.Id, conversation.Id, StringComparison.Ordinal) ? conversation : existing)]
            : [conversation, .. Conversations];
        await SaveConversationThroughAsync(conversation, cancellationToken).ConfigureAwait(false);
        bool unknownMember;
        lock (_stateLock)
        {
            unknownMember = conversation.Participants.Any(participant =>
                participant.Endpoint.Kind == EndpointKind.User && !_usersById.ContainsKey(participant.Endpoint.Id));
        }

        if (unknownMember)
        {
            // The bootstrap brings the new members' records. A refresh already running may have been
            // fetched before this change, so a new one follows it.
            Task running;
            lock (_metadataRefreshLock)
            {
                running = _metadataRefreshInFlight ?? Task.CompletedTask;
            }

            _ = running.ContinueWith(_ => RefreshMetadataAsync(throttle: false), TaskScheduler.Default).Unwrap()
                .ContinueWith(task => _ = task.Exception, TaskScheduler.Default);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await TearDownClientAsync().ConfigureAwait(false);
        CloseLocalStores();
        _signingKey?.Dispose();
        _signingKey = null;
    }

    /// <summary>The parts of one live session; <see cref="Websocket"/> is the server's transport.</summary>
    private sealed record ClientSession(
        LorrirexClient Client,
        SigningMessageProtector Protector,
        WebSocketLorrirexMessageTransport Websocket,
        LanMessageTransport Lan,
        BleMeshMessageTransport? Mesh);
}
