/*
 * Connects the chat service's call signalling to a JavaScript WebRTC module. InitializeAsync
 * imports the module once, creates the JS client with a callback reference to this object, and
 * then replays any signals that arrived early. Incoming signals from HandleSignalAsync wait in a
 * bounded queue until the client is ready, and are then forwarded as JSON. Outgoing signals and
 * media or connection state come back through the JSInvokable methods: signals go to the chat
 * service's Calls, and state is re-raised as events. DisposeAsync tears down the module, empties
 * the queue and releases the callback reference.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Lorrirex.Client.Services;

/// <summary>
/// Bridge between the .NET <see cref="LorrirexChatService"/> and the browser WebRTC runtime
/// (<c>wwwroot/js/lorrirex-interop.js</c>).
/// </summary>
public sealed class CallInterop : IAsyncDisposable
{
    /// <summary>
    /// Limit on signals held before the JS client is ready. HandleSignalAsync drops any signal
    /// beyond it without error, so the 65th early signal is lost.
    /// </summary>
    private const int MaxPendingSignals = 64;

    private readonly IJSRuntime _js;
    /// <summary>
    /// Imported on the first InitializeAsync and reused afterwards through ??=. It is null before
    /// that import and after DisposeAsync, which turns most public calls into no-ops.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// Handle the JS module uses to call the JSInvokable methods below. It is created once and
    /// released in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<CallInterop>? _dotNetRef;
    private LorrirexChatService? _chat;
    /// <summary>
    /// Written only under _pendingLock, and set true only when InitializeAsync finds the queue
    /// empty. HandleSignalAsync reads it first without the lock, then checks it again under the
    /// lock.
    /// </summary>
    private bool _clientReady;
    private readonly object _pendingLock = new();
    /// <summary>
    /// Signals that arrived before the client was ready, kept in arrival order with the video flag
    /// each one was given.
    /// </summary>
    private readonly List<(RtcSignalEnvelope Signal, bool Video)> _pendingSignals = [];

    public CallInterop(IJSRuntime js)
    {
        _js = js ?? throw new ArgumentNullException(nameof(js));
    }

    public bool IsInitialized => _clientReady;

    public event Action<bool, bool>? LocalMediaStateChanged;

    public event Action<bool, bool>? RemoteMediaStateChanged;

    public event Action<bool>? RemoteScreenStateChanged;

    public event Action<string, string>? ConnectionStateChanged;

    public async ValueTask InitializeAsync(
        LorrirexChatService chat,
        EndpointAddress localEndpoint,
        ElementReference localVideo,
        ElementReference remoteVideo,
        IReadOnlyList<IceServerConfig>? iceServers = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(chat);
        ArgumentNullException.ThrowIfNull(localEndpoint);

        _chat = chat;
        // A repeated InitializeAsync skips the import but still calls createClient again with the
        // new elements and endpoint.
        _module ??= await _js.InvokeAsync<IJSObjectReference>(
            "import",
            cancellationToken,
            "/js/lorrirex-interop.js").ConfigureAwait(false);
        _dotNetRef ??= DotNetObjectReference.Create(this);
        await _module.InvokeVoidAsync(
            "createClient",
            cancellationToken,
            _dotNetRef,
            new { id = localEndpoint.Id, kind = localEndpoint.Kind },
            localVideo,
            remoteVideo,
            iceServers ?? []).ConfigureAwait(false);
        (RtcSignalEnvelope Signal, bool Video)[] deferred;
        // The loop repeats because signals can queue while a batch is being forwarded. For
        // example, 3 signals are queued and 1 arrives during their replay: the second pass
        // forwards that 1, and the third pass finds none and sets the flag.
        do
        {
            // Setting the ready flag and draining the queue under one lock means a concurrent
            // HandleSignalAsync either lands in a drained batch or forwards directly, never stranded
            // in the list. The flag is set only once the queue is empty, so a signal arriving while
            // older ones replay queues behind them instead of overtaking them.
            lock (_pendingLock)
            {
                deferred = _pendingSignals.ToArray();
                _pendingSignals.Clear();
                _clientReady = deferred.Length == 0;
            }

            foreach (var (signal, video) in deferred)
            {
                // If a forward throws, the rest of this batch is not sent and _clientReady stays
                // false, so later signals keep queueing.
                await ForwardSignalAsync(signal, video, cancellationToken).ConfigureAwait(false);
            }
        }
        while (deferred.Length > 0);
    }

    [JSInvokable("SendRtcSignal")]
    public async Task SendRtcSignalAsync(JsonElement signal)
    {
        // Web defaults match camelCase JSON from the script without regard to case.
        var envelope = JsonSerializer.Deserialize<RtcSignalEnvelope>(signal, WebJsonOptions);
        var calls = _chat?.Calls;
        // The signal is dropped when the JSON is null, or when _chat is unset, which is the case
        // before InitializeAsync and after DisposeAsync.
        if (envelope is null || calls is null) return;
        await calls.SendSignalAsync(envelope).ConfigureAwait(false);
    }

    [JSInvokable("OnLocalMediaState")]
    public Task OnLocalMediaStateAsync(bool hasAudio, bool hasVideo)
    {
        LocalMediaStateChanged?.Invoke(hasAudio, hasVideo);
        return Task.CompletedTask;
    }

    [JSInvokable("OnRemoteMediaState")]
    public Task OnRemoteMediaStateAsync(bool audioOn, bool videoOn)
    {
        RemoteMediaStateChanged?.Invoke(audioOn, videoOn);
        return Task.CompletedTask;
    }

    [JSInvokable("OnRemoteScreenState")]
    public Task OnRemoteScreenStateAsync(bool active)
    {
        RemoteScreenStateChanged?.Invoke(active);
        return Task.CompletedTask;
    }

    [JSInvokable("OnConnectionState")]
    public Task OnConnectionStateAsync(string sessionId, string state)
    {
        // Callbacks with a blank session id or state raise nothing.
        if (!string.IsNullOrWhiteSpace(sessionId) && !string.IsNullOrWhiteSpace(state))
            ConnectionStateChanged?.Invoke(sessionId, state);
        return Task.CompletedTask;
    }

    public async ValueTask StartScreenShareAsync(CancellationToken cancellationToken = default)
    {
        // Before initialization or after disposal this returns without effect, unlike
        // StartPeerCallAsync, which throws.
        if (_module is null) return;
        await _module.InvokeVoidAsync("startScreenShare", cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask StopScreenShareAsync(CancellationToken cancellationToken = default)
    {
        if (_module is null) return;
        await _module.InvokeVoidAsync("stopScreenShare", cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask StartPeerCallAsync(
        string sessionId,
        string conversationId,
        EndpointAddress remote,
        bool audio,
        bool video,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(remote);
        // RequireModule throws InvalidOperationException when InitializeAsync has not run or the
        // object was disposed.
        await RequireModule().InvokeVoidAsync(
            "startPeerCall",
            cancellationToken,
            new
            {
                sessionId,
                conversationId,
                remote = new { id = remote.Id, kind = remote.Kind },
                audio,
                video
            }).ConfigureAwait(false);
    }

    public async ValueTask HandleSignalAsync(
        RtcSignalEnvelope signal,
        bool video,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(signal);
        // Once ready, signals skip the lock. The second check inside the lock covers
        // InitializeAsync setting the flag between the two checks.
        if (!_clientReady)
        {
            lock (_pendingLock)
            {
                if (!_clientReady)
                {
                    // Past the limit the signal is discarded, yet the method still returns without
                    // forwarding it.
                    if (_pendingSignals.Count < MaxPendingSignals)
                        _pendingSignals.Add((signal, video));
                    return;
                }
            }
        }

        await ForwardSignalAsync(signal, video, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask ForwardSignalAsync(
        RtcSignalEnvelope signal,
        bool video,
        CancellationToken cancellationToken)
    {
        if (_module is null) return;
        // The signal is serialized with the same web options that SendRtcSignalAsync uses to read
        // signals.
        var signalJson = JsonSerializer.Serialize(signal, WebJsonOptions);
        await _module.InvokeVoidAsync(
            "handleSignal",
            cancellationToken,
            signalJson,
            new { answerWithVideo = true, withVideo = video }).ConfigureAwait(false);
    }

    public async ValueTask SetMutedAsync(
        bool audioMuted,
        bool videoMuted,
        CancellationToken cancellationToken = default)
    {
        if (_module is null) return;
        await _module.InvokeVoidAsync("setMuted", cancellationToken, audioMuted, videoMuted)
            .ConfigureAwait(false);
    }

    public async ValueTask EndAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        // The queue is cleared even before initialization, so signals for an ended call are not
        // replayed by a later InitializeAsync.
        lock (_pendingLock)
        {
            _pendingSignals.Clear();
        }

        // With a blank session id the queue is still cleared, but the JS side is not told.
        if (_module is null || string.IsNullOrWhiteSpace(sessionId)) return;
        await _module.InvokeVoidAsync("endSession", cancellationToken, sessionId, "ended")
            .ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // The field is nulled before any await, so calls made during teardown see no module and
        // return.
        var module = _module;
        _module = null;
        // After disposal HandleSignalAsync queues signals again instead of forwarding them.
        _clientReady = false;
        lock (_pendingLock)
        {
            _pendingSignals.Clear();
        }

        if (module is not null)
        {
            // JS errors and a lost connection are swallowed so that the callback reference below
            // is still released.
            try
            {
                await module.InvokeVoidAsync("dispose").ConfigureAwait(false);
                await module.DisposeAsync().ConfigureAwait(false);
            }
            catch (JSDisconnectedException)
            {
            }
            catch (JSException)
            {
            }
        }

        _dotNetRef?.Dispose();
        _dotNetRef = null;
        _chat = null;
    }

    private IJSObjectReference RequireModule()
    {
        return _module ?? throw new InvalidOperationException(
            "CallInterop is not initialized. Call InitializeAsync with the video element references first.");
    }

    private static readonly JsonSerializerOptions WebJsonOptions = new(JsonSerializerDefaults.Web);
}
