// Stand-in for the Lorrirex server: the one place that knows who is online and that sends changes
// to connected clients.
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using Lorrirex.Serialization;

namespace Lorrirex.Server;

/// <summary>
/// Who is online, counted by open sockets, and the one way frames go out to users. The socket
/// endpoint calls <see cref="Connected"/> and <see cref="Disconnected"/>; <see cref="SendAsync"/>
/// queues the frame on each open socket of the given users.
/// </summary>
public sealed class ClientHub
{
    /// <summary>The close description of a socket that another socket of the same device replaced.</summary>
    public const string ReplacedDescription = "replaced";
    private readonly Dictionary<string, List<ClientSocket>> _socketsByUser = new(StringComparer.Ordinal);

    /// <summary>
    /// Held while a new socket's replay is queued and while an envelope is stored and fanned out, so
    /// each socket gets its message frames in sequence order.
    /// </summary>
    public SemaphoreSlim Ordering { get; } = new(1, 1);

    public bool IsOnline(string userId)
    {
        lock (_socketsByUser)
        {
            return _socketsByUser.ContainsKey(userId);
        }
    }

    /// <summary>Open sockets, and the users they belong to.</summary>
    public (int Sockets, int Users) Counts()
    {
        lock (_socketsByUser)
        {
            return (_socketsByUser.Values.Sum(sockets => sockets.Count), _socketsByUser.Values.Count(sockets => sockets.Count > 0));
        }
    }

    /// <summary>
    /// Counts a new socket of the user and closes the older sockets of the same device as replaced;
    /// true when it brings the user online.
    /// </summary>
    public bool Connected(ClientSocket socket)
    {
        ClientSocket[] replaced;
        bool first;
        lock (_socketsByUser)
        {
            if (!_socketsByUser.TryGetValue(socket.UserId, out var sockets))
            {
                _socketsByUser[socket.UserId] = sockets = [];
            }

            first = sockets.Count == 0;
            replaced = sockets.Where(other => other.DeviceId == socket.DeviceId).ToArray();
            sockets.Add(socket);
        }

        foreach (var other in replaced)
        {
            other.Close(WebSocketCloseStatus.NormalClosure, ReplacedDescription);
        }

        return first;
    }

    /// <summary>
    /// Closes the open sockets whose session is no longer active (revoked, or its user suspended), so
    /// the device learns it at once: its reconnect with the dead token is refused.
    /// </summary>
    public async ValueTask CloseInactiveSessionsAsync(ILorrirexAuthService auth)
    {
        ClientSocket[] sockets;
        lock (_socketsByUser)
        {
            sockets = _socketsByUser.Values.SelectMany(userSockets => userSockets).ToArray();
        }

        var inactive = await auth.FindInactiveSessionsAsync(sockets.Select(socket => socket.Session).ToArray());
        foreach (var socket in sockets.Where(socket => inactive.Contains(socket.Session)))
        {
            socket.Close(WebSocketCloseStatus.PolicyViolation, "session ended");
        }
    }

    /// <summary>Counts a closed socket of the user; true when it was their last one.</summary>
    public bool Disconnected(ClientSocket socket)
    {
        lock (_socketsByUser)
        {
            if (!_socketsByUser.TryGetValue(socket.UserId, out var sockets) || !sockets.Remove(socket) || sockets.Count > 0)
            {
                return false;
            }

            return _socketsByUser.Remove(socket.UserId);
        }
    }

    /// <summary>
    /// Sends the frame to every open socket of the given users but those of the device that made the
    /// change, which has it from its own HTTP answer (a notice queued before that answer could
    /// otherwise arrive after it and put back the older state).
    /// </summary>
    public ValueTask SendAsync(IReadOnlyCollection<string> userIds, LorrirexSocketFrame frame, string? actingDeviceId, CancellationToken cancellationToken = default)
    {
        Send(userIds, frame, exceptDeviceId: actingDeviceId);
        return ValueTask.CompletedTask;
    }

    /// <summary>Queues the frame on every open socket of the given users but <paramref name="except"/> and <paramref name="exceptDeviceId"/>'s.</summary>
    public void Send(IEnumerable<string> userIds, LorrirexSocketFrame frame, ClientSocket? except = null, string? exceptDeviceId = null)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(frame, LorrirexJson.Web);
        ClientSocket[] targets;
        lock (_socketsByUser)
        {
            targets = userIds.Distinct(StringComparer.Ordinal)
                .SelectMany(userId => _socketsByUser.GetValueOrDefault(userId) ?? [])
                .Where(socket => socket != except && socket.DeviceId != exceptDeviceId)
                .ToArray();
        }

        foreach (var socket in targets)
        {
            socket.Enqueue(json);
        }
    }
}

/// <summary>
/// One signed-in socket. Frames are queued, from before the handshake on, and written by
/// <see cref="WriteAsync"/> one at a time, so senders never wait on the network; completing the queue
/// ends with the closing handshake.
/// </summary>
public sealed class ClientSocket(string userId, string deviceId, string? sessionId)
{
    private readonly Channel<byte[]> _frames = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private (WebSocketCloseStatus Status, string Description)? _close;

    public string UserId => userId;

    public string DeviceId => deviceId;

    public SocketSessionKey Session => new(userId, sessionId!);

    public void Enqueue(byte[] json) => _frames.Writer.TryWrite(json);

    public void Send(LorrirexSocketFrame frame) => Enqueue(JsonSerializer.SerializeToUtf8Bytes(frame, LorrirexJson.Web));

    /// <summary>Writes what is queued, then closes with the given status.</summary>
    public void Close(WebSocketCloseStatus status, string description)
    {
        _close ??= (status, description);
        _frames.Writer.TryComplete();
    }

    public async Task WriteAsync(WebSocket socket)
    {
        try
        {
            await foreach (var json in _frames.Reader.ReadAllAsync())
            {
                await socket.SendAsync(json, WebSocketMessageType.Text, true, CancellationToken.None);
            }

            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(_close?.Status ?? WebSocketCloseStatus.NormalClosure, _close?.Description, CancellationToken.None);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            // The connection is gone; the socket's reader ends too.
        }
    }
}
