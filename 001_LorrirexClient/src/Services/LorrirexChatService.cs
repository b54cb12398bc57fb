using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Lorrirex.Storage.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Lorrirex.Client.Services;

/// <summary>
/// The chat application service. It signs in against the server, runs the
/// live message transports, and exposes conversation/message state to the UI.
/// </summary>
public sealed partial class LorrirexChatService : IAsyncDisposable
{
  private ClientSession BuildSession(LorrirexUser user, LorrirexDevice device, LorrirexSigningKey signingKey, SigningMessageProtector protector, long initialSequence)
  {
    // Each reconnect asks the factory for a URI built from a sequence, so the socket can resume
    // after the newest event it has seen instead of starting over.
    WebSocketLorrirexMessageTransport webSocket = new WebSocketLorrirexMessageTransport(new WebSocketTransportOptions
    {
      UriFactory = sequence => _apiClient.CreateWebSocketUri(sequence),
      BeforeConnectAsync = EnsureFreshSocketTokenAsync,
      StopOnAuthenticationFailure = false,
      SyncAsync = SyncWithServerAsync,
      SyncTracker = _syncTracker
    }, user.Address, initialSequence);
    // Only the socket gets the authentication, server-close and sync handlers; the LAN and mesh
    // transports report state changes alone.
    webSocket.StateChanged += OnTransportStateChanged;
    webSocket.AuthenticationFailed += OnSocketAuthenticationFailed;
    webSocket.ClosedByServer += OnSocketClosedByServer;
    webSocket.SyncCompleted += OnSyncCompleted;

    // Stays null when no radio is available, so the session then holds two transports and later
    // code reaches the mesh only through `?.`.
    BleMeshMessageTransport mesh = null;
    if (_meshRadio != null)
    {
      mesh = new BleMeshMessageTransport(_meshRadio, new BleMeshTransportOptions { AutoStart = false });
      mesh.StateChanged += OnTransportStateChanged;
    }

    // Opportunistic LAN: announce/discover over UDP and send directly to
    // peers that are visible on the local network.
    IConversationStore conversationStore = _conversationStore;
    var lan = new LanMessageTransport(new LanTransportOptions
    {
      AutoStart = false,
      ListenAddress = "127.0.0.1",
      ListenPort = _lanListenPort,
      StaticPeers = _lanStaticPeers,
      EnableDiscovery = false,
      DeviceId = device.Id,
      UserId = user.Id,
      ParticipantResolver = (envelope, _) => new ValueTask<IReadOnlyCollection<string>>(
        conversationStore?.GetAsync(envelope.ConversationId).Result?.Participants
          .Select(participant => participant.Endpoint.Id).ToList() ?? []),
      // Beacons are signed with the account's own key and verified against
      // the stored public keys.
      BeaconSigner = new SigningKeyLanBeaconSigner(signingKey),
      BeaconVerifier = new PublicKeyLanBeaconVerifier(new UserStorePublicKeyResolver(_userStore))
    });
    lan.StateChanged += OnTransportStateChanged;

    var transports = mesh == null
      ? new IMessageTransport[] { webSocket, lan }
      : new IMessageTransport[] { webSocket, lan, mesh };
    var client = new LorrirexClient(new LorrirexClientOptions
    {
      User = user,
      Device = device,
      Transports = transports,
      Protector = protector,
      UserStore = _userStore,
      ConversationStore = _conversationStore,
      MessageStore = _messageStore,
      EnableRetryService = true
    });
    // The session keeps typed references to each transport because InitializeAsync later moves the
    // socket's sequence and gives the LAN and mesh transports their routes.
    return new ClientSession(client, protector, webSocket, lan, mesh);
  }

  /// <summary>
  /// _client is assigned last, after every handler is attached, so code that reads _client (such as
  /// the recovery tick) never sees a client whose events are not yet wired.
  /// </summary>
  private void PublishSession(ClientSession session)
  {
    _meshTransport = session.Mesh;
    _lanTransport = session.Lan;
    _protector = session.Protector;
    HookConnectivityMonitor();
    LorrirexClient client = session.Client;
    client.MessageReceived += OnMessageReceivedAsync;
    client.ReceiptReceived += OnReceiptReceivedAsync;
    client.MessageResent += OnMessageResentAsync;
    client.Calls.CallChanged += OnCallChangedAsync;
    client.Calls.RtcSignalReceived += OnRtcSignalReceivedAsync;
    _client = client;
  }

  /// <summary>
  /// Must detach exactly the handlers PublishSession attached; any left attached would keep a
  /// discarded client calling into this service.
  /// </summary>
  private void UnsubscribeClient(LorrirexClient client)
  {
    client.MessageReceived -= OnMessageReceivedAsync;
    client.ReceiptReceived -= OnReceiptReceivedAsync;
    client.MessageResent -= OnMessageResentAsync;
    client.Calls.CallChanged -= OnCallChangedAsync;
    client.Calls.RtcSignalReceived -= OnRtcSignalReceivedAsync;
  }

  /// <summary>Tears the current client down and runs the sign-in again.</summary>
  public async ValueTask RetryAsync(CancellationToken cancellationToken = default)
  {
    // InitializeAsync does nothing while _initialized is set, so the teardown has to come first
    // for the sign-in to run again.
    await TearDownClientAsync().ConfigureAwait(false);
    ErrorMessage = null;
    NotifyStateChanged();
    await InitializeAsync(cancellationToken).ConfigureAwait(false);
  }

  private async Task TryRecoverConnectivityAsync()
  {
    // Best-effort and never throws: the next tick simply tries again. Cheap
    // when healthy, so the tick is safe on every platform.
    try
    {
      LorrirexClient running = _client;
      if (running == null)
      {
        return;
      }
      // Socket still delivering -> nothing to do.
      if (_bootstrapCompleted && running.IsRunning)
      {
        return;
      }
      // No token is passed: the timer callback has none, and the retry must not be cut short by a
      // caller.
      await RetryAsync();
    }
    catch (RateLimitedException rejected)
    {
      // Admission control: the server is at capacity right now. Adopt its
      // Retry-After as the next attempt time so clients spread their retries
      // across a jittered window instead of all retrying on the nominal
      // interval.
      StartupTrace.Note($"connectivity recovery rate-limited; backing off {rejected.RetryAfter.TotalSeconds:0}s");
      ErrorMessage = $"No connection path succeeded; the server is rate-limiting new connections. Retrying in {rejected.RetryAfter.TotalSeconds:0}s.";
      // The jittered Retry-After replaces the recovery period, so the next tick waits for the
      // server's window rather than the fixed interval.
      AdoptRecoveryInterval(Lorrirex.Client.Connectivity.ConnectivityCandidate.JitteredRetryAfter(rejected.RetryAfter));
      NotifyStateChanged();
    }
    catch
    {
    }
  }

  /// <summary>
  /// Returns false only when there is no user or signing key. It returns true once it has handled
  /// the case, including when a logout raced it.
  /// </summary>
  private async ValueTask<bool> TryStartOfflineSessionAsync(int epoch, long storeLatest, CancellationToken cancellationToken)
  {
    LorrirexUser user = CurrentUser;
    LorrirexSigningKey signingKey = _signingKey;
    if (user == null || signingKey == null)
    {
      return false;
    }

    // Without a stored device id the user id stands in as the device id.
    string deviceId = _deviceId ?? user.Id;
    SigningMessageProtector protector = CreateProtector(signingKey, deviceId);
    // A changed epoch means a logout happened; stopping here keeps a session of the signed-out
    // user from being built.
    if (Volatile.Read(ref _sessionEpoch) != epoch)
    {
      return true; // logged out in the meantime
    }

    // The stored users and conversations stand in for the bootstrap until the server answers.
    IReadOnlyList<LorrirexUser> storedUsers = await _userStore.ListUsersAsync(int.MaxValue, cancellationToken).ConfigureAwait(false);
    // Users and _usersById are filled under one lock so readers under the lock never see one
    // without the other.
    lock (_stateLock)
    {
      Users = storedUsers.Select(WithKnownAvatar).ToArray();
      foreach (LorrirexUser cached in Users)
      {
        _usersById[cached.Id] = cached;
      }
    }

    Conversations = await _conversationStore.ListForParticipantAsync(user.Address, BootstrapConversationCap, cancellationToken).ConfigureAwait(false);
    // A conversation already on screen keeps its id and starts loading without waiting, so it
    // paints from the cache.
    if (ActiveConversation is { } shown)
    {
      _activeConversationId = shown.Id;
      _ = EnsureConversationLoadedAsync(shown.Id);
    }

    var device = LorrirexDevice.Create(user.Id, DeviceInfo.Current.Name, deviceId);
    // The newest cached sequence is the replay baseline, so the socket resumes after what is
    // already stored.
    ClientSession session = BuildSession(user, device, signingKey, protector, initialSequence: storeLatest);
    PublishSession(session);
    // Only these four exception types count as being offline; any other type from StartAsync
    // propagates to the caller.
    try
    {
      await session.Client.StartAsync(cancellationToken).ConfigureAwait(false);
    }
    catch (Exception exception) when (
        exception is HttpRequestException or TaskCanceledException or System.Net.WebSockets.WebSocketException or InvalidOperationException)
    {
      // Offline is not fatal; the retry service and workflows reconnect.
    }

    // The epoch is checked again after the awaits. The client is already published at this point,
    // so it is discarded instead of simply returned.
    if (Volatile.Read(ref _sessionEpoch) != epoch)
    {
      await DiscardClientAsync(session.Client).ConfigureAwait(false);
      return true;
    }

    _initialized = true;
    // Left false on purpose so the recovery tick keeps trying to reach the server.
    _bootstrapCompleted = false;
    ErrorMessage = "Limited connectivity — the server is unreachable. Showing cached conversations; messages deliver directly to nearby devices (LAN or Bluetooth) and sync when the server returns.";
    FlushPreClientQueueAsync(session.Client, protector);
    // A zero delay starts the fallback activation at once, since no server work needs to finish
    // first.
    ScheduleFallbackActivation(TimeSpan.Zero);
    EnsureRecoveryTimer();
    return true;
  }

  private SigningMessageProtector CreateProtector(LorrirexSigningKey signingKey, string deviceId) =>
    new(
      signingKey,
      deviceId,
      keyResolver: new UserStorePublicKeyResolver(_userStore),
      options: new SigningMessageProtectorOptions
      {
        AllowUnsigned = true,
        AllowUnknownSenders = true,
        UseLegacyCanonicalForm = true
      });

  /// <summary>
  /// The avatar is applied and the map updated under the lock. Users is then rebuilt as a new
  /// array, either replacing the user's entry or appending it, and the store is written last.
  /// </summary>
  private async ValueTask ApplyUpdatedUserAsync(LorrirexUser updated, CancellationToken cancellationToken)
  {
    lock (_stateLock)
    {
      updated = WithKnownAvatar(updated);
      _usersById[updated.Id] = updated;
    }

    if (string.Equals(updated.Id, CurrentUser?.Id, StringComparison.Ordinal))
    {
      CurrentUser = updated;
    }

    Users = Users.Any(user => string.Equals(user.Id, updated.Id, StringComparison.Ordinal))
      ? Users.Select(user => string.Equals(user.Id, updated.Id, StringComparison.Ordinal) ? updated : user).ToArray()
      : Users.Append(updated).ToArray();
    await SaveUserThroughAsync(updated, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>
  /// Changes the signed-in user's password. Returns the number of revoked
  /// sessions, or null when the change failed.
  /// </summary>
  public ValueTask<int?> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default)
    => RunApiAsync<int?>(async () => (await _apiClient.ChangePasswordAsync(currentPassword, newPassword, cancellationToken).ConfigureAwait(false)).Revoked.Count, "Password change failed.", null, surfaceErrors: true);

  /// <inheritdoc />
  [SuppressMessage("Reliability", "CA1031", Justification = "Server logout is best-effort so local sign-out still completes while offline.")]
  public async ValueTask LogoutAsync(CancellationToken cancellationToken = default)
  {
    // The gate is awaited without the token, so a cancelled logout cannot skip the local sign-out.
    // The same gate keeps logout from overlapping InitializeAsync.
    await _initializationGate.WaitAsync().ConfigureAwait(false);
    try
    {
      // The client is torn down before the server call, so no transport is still using the tokens
      // being revoked.
      await TearDownClientAsync().ConfigureAwait(false);

      try
      {
        // Best-effort: revoke the refresh token server-side so the session
        // cannot be resumed, but never fail a local logout while offline.
        await _apiClient.LogoutAsync(cancellationToken).ConfigureAwait(false);
      }
      catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
      {
        // Local sign-out still completes without server confirmation.
      }

      // Local data is per account: sign-out removes both the session and the
      // cached data before releasing the database handle.
      string databasePath = _databasePath;
      CloseLocalStores();
      DeleteLocalData(databasePath);
      await _sessionStorage.ClearAsync().ConfigureAwait(false);

      _apiClient.AccessToken = null;
      _accessTokenExpiresAt = null;
      _refreshToken = null;
      // Nulling the key matters: TryStartOfflineSessionAsync refuses to start without one.
      _signingKey?.Dispose();
      _signingKey = null;
      IsAuthenticated = false;
      ErrorMessage = null;
      _plaintextWarningShown = false;
      ResetLocalState();
    }
    finally
    {
      _initializationGate.Release();
    }

    // Raised after the gate is released, so handlers that call back into the service cannot block
    // on it.
    NotifyStateChanged();
  }

  /// <summary>
  /// Removes the local conversation/message database and the cached
  /// attachments. Removing the attachment cache is best-effort.
  /// </summary>
  [SuppressMessage("Reliability", "CA1031", Justification = "Cache cleanup is best-effort; a locked file is orphaned but unreadable.")]
  private static void DeleteLocalData(string databasePath)
  {
    // A null path skips only the database; the attachment cache is still removed.
    if (databasePath != null)
    {
      ClientStoreFactory.DeleteDatabase(databasePath);
    }

    try
    {
      string cache = Path.Combine(FileSystem.CacheDirectory, AttachmentCacheFolder);
      if (Directory.Exists(cache))
      {
        Directory.Delete(cache, recursive: true);
      }
    }
    catch (Exception exception) when (
        exception is IOException or UnauthorizedAccessException or NotImplementedException)
    {
    }
  }

  /// <inheritdoc />
  public async ValueTask InitializeAsync(CancellationToken cancellationToken = default)
  {
    // The gate is held for the whole startup, including the wait for the bootstrap, so a
    // concurrent InitializeAsync or LogoutAsync waits here.
    await _initializationGate.WaitAsync(cancellationToken);
    try
    {
      // Home runs this on every visit: a running session is kept.
      if (_initialized)
      {
        return;
      }

      LorrirexSessionData storedSession = await _sessionStorage.LoadAsync().ConfigureAwait(false);
      StartupTrace.Note($"stored session: {(storedSession == null ? "none" : storedSession.AccessToken == null ? "REVOCATION MARKER" : "tokens")}");
      // A missing session and a session without an access token (traced as a revocation marker)
      // both end in the signed-out state.
      if (storedSession?.AccessToken == null)
      {
        ResetLocalState();
        IsAuthenticated = false;
        return;
      }

      _apiClient.AccessToken = storedSession.AccessToken;
      _refreshToken = storedSession.RefreshToken;
      NotifyStateChanged();

      await EnsureUserKeysAsync(cancellationToken);

      // The cached conversations give the replay baseline and let a signed-in
      // app show its chats while the server is unreachable.
      var conversationStore = _conversationStore as SqliteConversationStore;
      StartupTrace.Note($"stored conversations: {(conversationStore == null ? "persistence off" : (await conversationStore.CountAsync()).ToString())}");
      // Null means persistence is off (the store is not the SQLite one). -1 is what the trace
      // reports as an unreadable store. Later uses turn null into 0.
      long? storeLatest = conversationStore == null
        ? null
        : await _messageStore.GetLatestSequenceAsync();

      StartupTrace.Note($"store baseline BEFORE bootstrap: {storeLatest switch { null => "no store", -1 => "store unreadable", _ => storeLatest.ToString() }}");

      // The live session is tried first for a short window; when the server
      // has not answered by then, the cached session starts so the
      // conversations show right away.
      int epoch = _sessionEpoch;
      _deviceId = storedSession.DeviceId;
      if (_deviceId == null)
      {
        // A new id is a 32-digit hex GUID without hyphens. Saving it means later starts reuse the
        // same device id.
        _deviceId = Guid.NewGuid().ToString("N");
        await _sessionStorage.SaveAsync(storedSession.WithDeviceId(_deviceId));
      }

      long ticket = NextBootstrapTicket();
      // Offline-type failures become a null result inside the task. Other exceptions surface when
      // the task is awaited below.
      Task<LorrirexBootstrapResponse> bootstrapTask = Task.Run(async () =>
      {
        try
        {
          return await WithAuthRetryAsync(() => _apiClient.GetBootstrapAsync(cancellationToken));
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or System.Net.WebSockets.WebSocketException)
        {
          StartupTrace.Note($"bootstrap while offline: {exception.GetType().Name}");
          return null;
        }
      }, cancellationToken);
      Task activationDelay = Task.Delay(PeerWorkActivationDelay, cancellationToken);
      // Whichever finishes first decides the path. If the delay wins, the cached session starts
      // while the bootstrap keeps running.
      Task first = await Task.WhenAny(bootstrapTask, activationDelay);

      bool startedOffline = false;
      if (first != bootstrapTask)
      {
        StartupTrace.Note("cached session started before the server answered");
        startedOffline = true;
        await TryStartOfflineSessionAsync(epoch, storeLatest ?? 0L, cancellationToken);
      }

      LorrirexBootstrapResponse bootstrap = null;
      try
      {
        // Awaited even after the offline start, so a late answer still replaces the cached
        // session.
        bootstrap = await bootstrapTask;
      }
      catch (Exception exception) when (
          exception is HttpRequestException or TaskCanceledException or System.Net.WebSockets.WebSocketException)
      {
        // Handled like an unreachable server below.
      }

      StartupTrace.Note("bootstrap done");

      if (bootstrap == null)
      {
        // Server unreachable: keep (or start) the cached session; the
        // recovery timer reconnects once the server returns.
        if (!startedOffline)
        {
          await TryStartOfflineSessionAsync(epoch, storeLatest ?? 0L, cancellationToken);
        }

        NotifyStateChanged();
        return;
      }

      await DrainUnreadAcksAsync(cancellationToken);

      if (Volatile.Read(ref _sessionEpoch) != epoch)
      {
        return;
      }

      // The cached client is discarded before the live one is built, so only one published client
      // exists at a time.
      if (startedOffline)
      {
        // The cached session is replaced by the live one.
        await DiscardClientAsync();
      }

      LorrirexSigningKey signingKey = _signingKey;
      string deviceId = _deviceId ?? CurrentUser.Id;
      SigningMessageProtector protector = CreateProtector(signingKey, deviceId);

      var device = LorrirexDevice.Create(CurrentUser.Id, DeviceInfo.Current.Name, deviceId);
      ClientSession session = BuildSession(CurrentUser, device, signingKey, protector, initialSequence: storeLatest ?? 0L);

      PublishSession(session);

      // Zero when the bootstrap carries no sequence for the client's subscription key.
      long serverSequence = bootstrap.SequenceBySourceEvent.GetValueOrDefault(LorrirexClient.SubscriptionKey);
      // Holes between the cached history and this response are recorded
      // before any await below, so scrolling can fill them later.
      IReadOnlyDictionary<string, long> cachedNewest = SnapshotNewestSequences();
      RecordHistoryGaps(bootstrap, cachedNewest);

      // Users, conversations, messages, read states, contacts and devices go
      // through the one bootstrap path, stored before the transports start.
      await ApplyBootstrapAsync(bootstrap, ticket, _activeConversationId ?? bootstrap.ActiveConversationId, cancellationToken);

      // The socket replays every event after the sequence the bootstrap is
      // pinned to, so nothing arriving between bootstrap and connection is lost.
      session.Websocket.UpdateLatestSequence(serverSequence);

      session.Mesh?.SetRoute(bootstrap.Users, bootstrap.Devices);
      session.Lan.SetRoute(bootstrap.Users, bootstrap.Devices);

      // Checked after the bootstrap has been stored, because that data belongs to the user who may
      // have just signed out.
      if (Volatile.Read(ref _sessionEpoch) != epoch)
      {
        // Logout raced the bootstrap: drop the caches again so nothing of the
        // signed-out user stays behind.
        ResetLocalState();
        await DiscardClientAsync(session.Client);
        return;
      }

      StartupTrace.Note("cold session starting");
      // From here, an HttpRequestException, TaskCanceledException or InvalidOperationException
      // lands in the catch below, which discards the client and clears the session, unlike the
      // offline path.
      await session.Client.StartAsync(cancellationToken);
      _initialized = true;
      _bootstrapCompleted = true;
      StartupTrace.Note("cold session started");
      // Runs without a token so the resend outlives the startup token.
      _ = session.Client.RetryUnconfirmedAsync(CancellationToken.None);
      FlushPreClientQueueAsync(session.Client, protector);

      // Deferred work, so the chat UI is already painted and interactive
      // while these network round trips run.
      ScheduleDeferredActivation();
      EnsureRecoveryTimer();

      ErrorMessage = null;
      _ = WarnIfUnprotectedContentAsync();
    }
    catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
    {
      CancelDeferredActivation();
      await DiscardClientAsync();
      await ClearSessionAsync();
      // Reset so the next InitializeAsync runs the full sign-in again instead of returning early.
      _initialized = false;
      ErrorMessage = exception.Message;
    }
    finally
    {
      _initializationGate.Release();
    }

    NotifyStateChanged();
  }

  /// <summary>Starts the periodic connectivity recovery once.</summary>
  private void EnsureRecoveryTimer()
  {
    lock (_timerLock)
    {
      if (_recoveryTimer == null)
      {
        // The same interval serves as the first delay and the period. The null check under the
        // lock makes the timer a single instance however often this is called.
        _recoveryTimer = new Timer(state => _ = TryRecoverConnectivityAsync(), null, RecoveryInterval, RecoveryInterval);
      }
    }
  }

  /// <summary>Stops offline recovery; called once the client has reconnected.</summary>
  private void StopRecoveryTimer()
  {
    lock (_timerLock)
    {
      _recoveryTimer?.Dispose();
      _recoveryTimer = null;
    }
  }

  /// <summary>
  /// Switches to a conversation's chat panel: clears its unread counter,
  /// publishes the read watermark and loads/refreshes its message window. Best
  /// effort -- local updates are immediate, server synchronization is not.
  /// </summary>
  public void SelectConversation(string conversationId)
  {
    if (string.IsNullOrWhiteSpace(conversationId))
    {
      return;
    }

    string previous = ActiveConversationId;
    _activeConversationId = conversationId;
    lock (_stateLock)
    {
      _unreadCounts[conversationId] = 0;

      // Trimming happens only when leaving a different conversation; selecting the open one again
      // keeps its window.
      if (previous != null && !string.Equals(previous, conversationId, StringComparison.Ordinal))
      {
        TrimConversationLocked(previous, HistoryPageSize);
      }
    }

    // A reply draft belongs to one conversation; cleared before the
    // notification below so the composer repaints in the same pass.
    ReplyTarget = null;
    MarkConversationRead(conversationId);
    NotifyStateChanged();
    _ = EnsureConversationLoadedAsync(conversationId);
  }

  /// <summary>
  /// Drops all but the newest <paramref name="keep"/> retained messages of a
  /// conversation whose panel is being left (older scrollback survives in
  /// SQLite). When anything was trimmed, older history can be loaded again.
  /// Caller holds the state lock.
  /// </summary>
  private void TrimConversationLocked(string conversationId, int keep)
  {
    // Trimmed messages remain reachable, so the exhausted flag is cleared to let scrolling load
    // them again.
    if (_timeline.TrimToNewest(conversationId, keep) > 0)
    {
      _historyExhausted.Remove(conversationId);
    }
  }

  private async Task EnsureConversationLoadedAsync(string conversationId)
  {
    const int initialPage = 50;
    bool hydrate;
    lock (_stateLock)
    {
      // Hydration runs only when history is not known to be exhausted and fewer than 50 messages
      // are retained.
      hydrate = !_historyExhausted.Contains(conversationId)
                && _timeline.Count(conversationId) < initialPage;
    }

    // The stored gap is filled first. If that fetched pages, hydration is skipped and further
    // history comes from server paging.
    bool gapFilled = await FillStoredHistoryGapAsync(conversationId, CancellationToken.None);
    if (hydrate && !gapFilled)
    {
      await HydrateConversationAsync(conversationId, initialPage);
    }
    else if (hydrate)
    {
      StartupTrace.Note($"history load deferred to server paging for {conversationId}");
    }

    // A chat that just opened renders scrolled to the bottom: draw the full
    // newest page. This is an async continuation, so even the SQLite page
    // read cannot stall a selection.
    if (string.Equals(_activeConversationId, conversationId, StringComparison.Ordinal))
    {
      _ = RefreshVisibleTimelineAsync(conversationId, CancellationToken.None);
    }
  }

  /// <summary>
  /// Loads and appends a conversation's newest history page on first open.
  /// Deliberately additive: it never clears the timeline or resets unread
  /// counts. Cache-first: the SQLite page paints before the server round trip
  /// fills the gap above the newest cached message.
  /// </summary>
  [SuppressMessage("Reliability", "CA1031", Justification = "History hydration is best-effort and retried on the next open.")]
  private async ValueTask HydrateConversationAsync(string conversationId, int count)
  {
    try
    {
      // Without a store, the null store stands in. long.MaxValue as the upper bound asks for the
      // newest page.
      var stored = await (_messageStore ?? NullMessageStore.Instance).ListForConversationAsync(conversationId, beforeSequence: long.MaxValue, maxCount: count);
      AddStoredMessages(stored);
      await RefreshVisibleTimelineAsync(conversationId, CancellationToken.None);

      // Fetch what the server holds above the newest cached message.
      long? baseline;
      lock (_stateLock)
      {
        baseline = _timeline.NewestSequence(conversationId);
      }

      // With no sequenced message retained there is no baseline, and no server fetch happens here.
      if (baseline.HasValue)
      {
        await FillHistoryGapAsync(conversationId, after: baseline.Value, before: long.MaxValue);
        await RefreshVisibleTimelineAsync(conversationId, CancellationToken.None);
      }
    }
    catch
    {
      // Keep whatever is already shown; the server always remains the source of truth.
    }
  }

  private void AddStoredMessages(IReadOnlyList<StoredMessage> stored)
  {
    foreach (StoredMessage message in stored)
    {
      // Control payloads are not shown as timeline messages.
      if (LorrirexControlPayloads.IsControl(message.Envelope.PayloadType))
      {
        continue;
      }

      AddOrUpdateMessage(
        message.Envelope,
        message.Sequence > 0 ? message.Sequence : null,
        "websocket",
        message.Status);
    }
  }

  private async ValueTask<IReadOnlyList<LorrirexMessageRecord>> FetchHistoryPageAsync(
    string conversationId,
    long afterSequence,
    long beforeSequence,
    CancellationToken cancellationToken)
  {
    IReadOnlyList<LorrirexMessageRecord> page = await WithAuthRetryAsync(() =>
      _apiClient.ListMessagesForConversationAsync(
        conversationId,
        afterSequence: afterSequence,
        beforeSequence: beforeSequence,
        maxCount: HistoryPageSize,
        cancellationToken: cancellationToken)).ConfigureAwait(false);

    // An afterSequence of 0 is the unbounded request; only that kind of empty page marks the
    // history as exhausted.
    if (page.Count == 0 && afterSequence == 0)
    {
      lock (_stateLock)
      {
        // An empty unbounded page proves there is no history to scroll.
        // Empty bounded gap pages are deliberately NOT terminal: reconnect or
        // recovery may resolve the range later.
        _historyExhausted.Add(conversationId);
      }
    }

    foreach (LorrirexMessageRecord record in page)
    {
      AddOrUpdateMessage(record.Envelope, record.Sequence, record.SourceTransport, record.Status);
      // Each record is saved with no cancellation, so a fetched page is not left half persisted.
      await PersistMessageAsync(record, CancellationToken.None).ConfigureAwait(false);
    }

    return page;
  }

  /// <summary>
  /// Walks downward: each page's smallest sequence becomes the next upper bound. Example: after
  /// 100, pages with lowest 181 and then 101 close the gap, since 101 &lt;= 100 + 1. The walk is
  /// bounded by MaxGapFillPages.
  /// </summary>
  private async ValueTask FillHistoryGapAsync(string conversationId, long after, long before)
  {
    long cursorBefore = before;
    bool closed = false;
    for (int pages = 0; pages < MaxGapFillPages; pages++)
    {
      IReadOnlyList<LorrirexMessageRecord> batch = await FetchHistoryPageAsync(
        conversationId, after, cursorBefore, CancellationToken.None).ConfigureAwait(false);
      if (batch.Count == 0)
      {
        closed = true;
        break;
      }

      cursorBefore = batch.Min(record => record.Sequence);
      if (cursorBefore <= after + 1)
      {
        // The walk has reached the lower edge of the gap.
        closed = true;
        break;
      }
    }

    lock (_stateLock)
    {
      // The gap entry is dropped either way. An unclosed gap instead removes everything at or
      // below `after`, so the timeline never shows a hole, and clears the exhausted flag so
      // scrolling can reload it.
      _historyGaps.Remove(conversationId);
      if (!closed)
      {
        _timeline.RemoveWhere(
          conversationId,
          message => message.Sequence is { } sequence && sequence <= after);
        _historyExhausted.Remove(conversationId);
      }
    }
  }

  private Dictionary<string, long> SnapshotNewestSequences()
  {
    var result = new Dictionary<string, long>(StringComparer.Ordinal);
    lock (_stateLock)
    {
      foreach (Conversation conversation in Conversations)
      {
        // Conversations with no sequenced message are left out, so no gap can be recorded for
        // them.
        if (_timeline.NewestSequence(conversation.Id) is { } newest)
        {
          result[conversation.Id] = newest;
        }
      }
    }

    return result;
  }

  private void RecordHistoryGaps(LorrirexBootstrapResponse bootstrap, IReadOnlyDictionary<string, long> cachedNewest)
  {
    // With an empty cache or an empty bootstrap there is nothing to compare.
    if (cachedNewest.Count == 0 || bootstrap.Messages.Count == 0)
    {
      return;
    }

    var leastPerConversation = new Dictionary<string, long>(StringComparer.Ordinal);
    foreach (LorrirexMessageRecord record in bootstrap.Messages)
    {
      string conversation = record.Envelope.ConversationId;
      if (!leastPerConversation.TryGetValue(conversation, out var least) || record.Sequence < least)
      {
        leastPerConversation[conversation] = record.Sequence;
      }
    }

    lock (_stateLock)
    {
      foreach ((string conversation, long least) in leastPerConversation)
      {
        // A gap exists only when the bootstrap's oldest message skips more than one sequence.
        // Example: cached newest 40 and least 45 records (40, 45); least 41 is contiguous.
        if (cachedNewest.TryGetValue(conversation, out var cached) && least > cached + 1)
        {
          _historyGaps[conversation] = (cached, least);
        }
      }
    }
  }

  /// <summary>
  /// Toggles the signed-in user's <paramref name="emoji"/> on a message. The
  /// local chip set updates optimistically right away and the reaction control
  /// message is sent to the server. Does not require the message to be in the
  /// active conversation.
  /// </summary>
  public ValueTask ToggleReactionAsync(string messageId, string emoji, CancellationToken cancellationToken = default)
  {
    string userId = CurrentUser?.Id;
    // Emoji longer than 16 chars, a blank message id or a missing user are ignored without any
    // request.
    if (string.IsNullOrEmpty(userId) || string.IsNullOrWhiteSpace(messageId) || string.IsNullOrWhiteSpace(emoji) || emoji.Length > 16)
    {
      return ValueTask.CompletedTask;
    }

    bool remove;
    lock (_stateLock)
    {
      if (!_timeline.TryGet(messageId, out ChatMessageViewModel message) || message.IsDeleted)
      {
        return ValueTask.CompletedTask;
      }

      // Toggle: a user already listed under this emoji removes it, otherwise adds it.
      remove = message.Reactions.TryGetValue(emoji, out IReadOnlyList<string> reactors)
               && reactors.Any(value => string.Equals(value, userId, StringComparison.Ordinal));
    }

    ApplyReaction(messageId, emoji, userId, remove);
    _ = SendReactionControlAsync(messageId, emoji, remove, cancellationToken);
    return ValueTask.CompletedTask;
  }

  /// <summary>
  /// Folds one reaction into the local timeline: the chips update immediately
  /// and the change persists into the cached envelope (the Headers).
  /// </summary>
  private void ApplyReaction(string targetMessageId, string emoji, string userId, bool remove)
  {
    lock (_stateLock)
    {
      if (!_timeline.TryGet(targetMessageId, out ChatMessageViewModel message) || message.IsDeleted)
      {
        return;
      }

      // The view model gets a new dictionary rather than an edited one, so readers holding the old
      // map are unaffected.
      Dictionary<string, IReadOnlyList<string>> reactions = new(message.Reactions, StringComparer.Ordinal);
      if (remove)
      {
        if (!reactions.TryGetValue(emoji, out IReadOnlyList<string> reactors))
        {
          return;
        }

        string[] remaining = reactors.Where(value => !string.Equals(value, userId, StringComparison.Ordinal)).ToArray();
        // An emoji with no reactors left is removed so no empty chip remains.
        if (remaining.Length == 0)
        {
          reactions.Remove(emoji);
        }
        else
        {
          reactions[emoji] = remaining;
        }
      }
      else
      {
        IReadOnlyList<string> reactors = reactions.TryGetValue(emoji, out IReadOnlyList<string> existing) ? existing : [];
        // Adding a reaction the user already has is a no-op, including the cache write.
        if (reactors.Contains(userId, StringComparer.Ordinal))
        {
          return;
        }

        reactions[emoji] = [.. reactors, userId];
      }

      message.Reactions = reactions;
    }

    // The cache write runs outside the lock and is not awaited; the chips do not wait for SQLite.
    _ = UpdateCachedEnvelopeAsync(
      targetMessageId,
      envelope => envelope with { Headers = MessageReactions.Apply(envelope.Headers, emoji, userId, remove) ?? envelope.Headers });
  }

  [SuppressMessage("Reliability", "CA1031", Justification = "Best-effort cache update; the server's durable store is the source of truth.")]
  private async Task UpdateCachedEnvelopeAsync(string messageId, Func<MessageEnvelope, MessageEnvelope> change)
  {
    try
    {
      StoredMessage stored = await _messageStore!.GetAsync(messageId).ConfigureAwait(false);
      if (stored == null)
      {
        return;
      }

      MessageEnvelope envelope = change(stored.Envelope);
      // A change that returns the same instance means there is nothing to save.
      if (ReferenceEquals(envelope, stored.Envelope))
      {
        return;
      }

      _ = await _messageStore.SaveAsync(stored with { Envelope = envelope }).ConfigureAwait(false);
    }
    catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException or ArgumentException)
    {
    }
  }

  /// <summary>
  /// Pins or unpins a message on the server. Returns false when the server
  /// refuses.
  /// </summary>
  public ValueTask<bool> SetPinnedAsync(string conversationId, string messageId, bool pinned, CancellationToken cancellationToken = default)
    => TryRunConversationOperationAsync(
      () => _apiClient.SetPinnedAsync(conversationId, messageId, pinned, cancellationToken),
      pinned ? "Could not pin the message." : "Could not unpin the message.",
      cancellationToken,
      false);

  /// <summary>
  /// Returns the retained message by id, whichever conversation it lives in.
  /// </summary>
  public ChatMessageViewModel FindMessage(string messageId)
  {
    lock (_stateLock)
    {
      return _timeline.TryGet(messageId, out ChatMessageViewModel message) ? message : null;
    }
  }

  /// <summary>
  /// True while a message jump is fetching older pages until the target
  /// arrives.
  /// </summary>
  public bool IsJumpingToMessage { get; private set; }

  /// <summary>
  /// A message to scroll into view once the timeline renders. The chat panel
  /// consumes it exactly once.
  /// </summary>
  public string PendingScrollMessageId { get; private set; }

  /// <summary>
  /// Searches the signed-in user's messages on the server, scoped to one
  /// conversation when given. Offline: no results.
  /// </summary>
  public async ValueTask<IReadOnlyList<MessageSearchHit>> SearchMessagesAsync(string query, string conversationId = null, CancellationToken cancellationToken = default)
  {
    string trimmed = (query ?? string.Empty).Trim();
    // Queries shorter than 2 chars after trimming, or any search while disconnected, return empty
    // without a request.
    if (trimmed.Length < 2 || !IsServerConnected)
    {
      return [];
    }

    IReadOnlyList<LorrirexMessageRecord> records = await RunApiAsync(
      () => _apiClient.SearchMessagesAsync(trimmed, conversationId, maxCount: DirectoryPageSize, cancellationToken: cancellationToken),
      "Search failed.", [], surfaceErrors: false).ConfigureAwait(false);
    var hits = new List<MessageSearchHit>(records.Count);
    foreach (LorrirexMessageRecord record in records)
    {
      LorrirexUser sender;
      lock (_stateLock)
      {
        sender = ResolveSender(record.Envelope);
      }

      hits.Add(new MessageSearchHit(
        record.Envelope.MessageId,
        record.Envelope.ConversationId,
        DisplayTitle(record.Envelope.ConversationId),
        sender.DisplayName,
        sender.Id,
        record.Envelope.CreatedAt,
        record.Envelope.GetTextPayload(),
        record.Sequence));
    }

    return hits;
  }

  /// <summary>
  /// Navigates to a message: selects its conversation and pages older history
  /// until the message is reachable, bounded. No-op if the conversation is
  /// unknown; an unreachable target leaves the timeline where the paging ended.
  /// </summary>
  public async ValueTask JumpToMessageAsync(string conversationId, string messageId, long? sequence, CancellationToken cancellationToken = default)
  {
    if (!Conversations.Any(conversation => string.Equals(conversation.Id, conversationId, StringComparison.Ordinal)))
    {
      return;
    }

    if (!string.Equals(_activeConversationId, conversationId, StringComparison.Ordinal))
    {
      SelectConversation(conversationId);
    }

    IsJumpingToMessage = true;
    NotifyStateChanged();
    try
    {
      int idleTicks = 0;
      // At most 30 pages are loaded. Idle waits do not use up pages (pages-- below) but stop after
      // 30 ticks of 100 ms, about 3 s.
      for (int pages = 0; pages < 30; pages++)
      {
        bool found;
        bool exhausted;
        bool busy;
        long? oldest;
        lock (_stateLock)
        {
          found = _timeline.Contains(messageId);
          exhausted = _historyExhausted.Contains(conversationId);
          busy = _isLoadingOlder.Contains(conversationId);
          oldest = _timeline.OldestSequence(conversationId);
        }

        if (found || exhausted)
        {
          break;
        }

        if (busy || oldest is null)
        {
          // A concurrent load is in flight (or the window is momentarily
          // empty): yield a tick rather than busy-spin, bounded overall.
          if (++idleTicks > 30)
          {
            break;
          }

          await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
          pages--;
          continue;
        }

        // When the oldest retained sequence is at or below the target's, the target's window is
        // already loaded.
        if (sequence is long target && oldest <= target)
        {
          // A fetch already reached the target's window; the chat panel
          // resolves the anchor on redraw.
          break;
        }

        await LoadOlderAsync(cancellationToken).ConfigureAwait(false);
      }
    }
    finally
    {
      IsJumpingToMessage = false;
    }

    lock (_stateLock)
    {
      // The scroll target is set only if the message is actually retained.
      if (_timeline.Contains(messageId))
      {
        PendingScrollMessageId = messageId;
      }
    }

    NotifyStateChanged();
  }

  /// <summary>Takes the pending scroll target (returns null once consumed).</summary>
  public string ConsumePendingScrollTarget()
  {
    string target = PendingScrollMessageId;
    PendingScrollMessageId = null;
    return target;
  }

  /// <summary>
  /// The conversation-list label for a conversation id. A direct chat is named
  /// for the other participant, resolved live; groups and unresolved peers
  /// keep the conversation's title.
  /// </summary>
  public string DisplayTitle(string conversationId)
  {
    Conversation conversation = Conversations.FirstOrDefault(candidate =>
      string.Equals(candidate.Id, conversationId, StringComparison.Ordinal));
    return conversation is not null ? DisplayTitle(conversation) : "Conversation";
  }

  /// <summary>
  /// Same as <see cref="DisplayTitle(string)"/> for a conversation already in
  /// hand.
  /// </summary>
  public string DisplayTitle(Conversation conversation)
  {
    ArgumentNullException.ThrowIfNull(conversation);

    if (conversation.Kind != ConversationKind.Direct
        || DirectPeer(conversation) is not { } counterpart)
    {
      return conversation.Title;
    }

    lock (_stateLock)
    {
      // The live user name wins; otherwise the participant's stored display name, and finally the
      // raw endpoint id.
      return _usersById.TryGetValue(counterpart.Endpoint.Id, out LorrirexUser peer)
        ? peer.DisplayName
        : counterpart.Endpoint.DisplayName ?? counterpart.Endpoint.Id;
    }
  }

  /// <summary>
  /// The other participant of a direct conversation; null for groups or when
  /// no user is signed in.
  /// </summary>
  public ConversationParticipant DirectCounterpart(Conversation conversation)
  {
    if (conversation is not { Kind: ConversationKind.Direct } || CurrentUser is not { } me)
    {
      return null;
    }

    // Null when every user participant is the signed-in user.
    return conversation.Participants.FirstOrDefault(participant =>
      participant.Endpoint.Kind == EndpointKind.User && !participant.Endpoint.IsSameEndpoint(me.Address));
  }

  /// <summary>Sends a contact request to the user with the given user name.</summary>
  public ValueTask<bool> RequestContactAsync(string userName, CancellationToken cancellationToken = default)
    => RunApiAsync<bool>(async () =>
    {
      LorrirexContactEntry entry = await _apiClient.RequestContactAsync(userName.Trim(), cancellationToken).ConfigureAwait(false);
      ApplyContactChange(entry.User.Id, entry);
      return true;
    }, "Contact request failed.", false, surfaceErrors: true);

  /// <summary>Accepts a pending contact request from the given user.</summary>
  public ValueTask<bool> AcceptContactAsync(string userId, CancellationToken cancellationToken = default)
    => RunApiAsync<bool>(async () =>
    {
      LorrirexContactEntry entry = await _apiClient.AcceptContactAsync(userId, cancellationToken).ConfigureAwait(false);
      ApplyContactChange(userId, entry);
      return true;
    }, "Accepting the contact request failed.", false, surfaceErrors: true);
}
