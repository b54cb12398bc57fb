// Stand-in for the Lorrirex server: the one place that knows who is online and that sends changes
// to connected clients.
namespace Lorrirex.Server;

/// <summary>
/// Who is online, counted by open sockets, and the one way frames go out to users. The socket
/// endpoint calls <see cref="Connected"/> and <see cref="Disconnected"/> and carries what
/// <see cref="SendAsync"/> is given; until it exists no client is connected and frames go nowhere.
/// </summary>
public sealed class ClientHub
{
    private readonly Dictionary<string, int> _socketsByUser = new(StringComparer.Ordinal);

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
            return (_socketsByUser.Values.Sum(), _socketsByUser.Count);
        }
    }

    /// <summary>Counts a new socket of the user; true when it brings the user online.</summary>
    public bool Connected(string userId)
    {
        lock (_socketsByUser)
        {
            var count = _socketsByUser.GetValueOrDefault(userId) + 1;
            _socketsByUser[userId] = count;
            return count == 1;
        }
    }

    /// <summary>Counts a closed socket of the user; true when it was their last one.</summary>
    public bool Disconnected(string userId)
    {
        lock (_socketsByUser)
        {
            var count = _socketsByUser.GetValueOrDefault(userId) - 1;
            if (count > 0)
            {
                _socketsByUser[userId] = count;
                return false;
            }

            return _socketsByUser.Remove(userId);
        }
    }

    /// <summary>Sends the frame to every open socket of the given users.</summary>
    public ValueTask SendAsync(IReadOnlyCollection<string> userIds, LorrirexSocketFrame frame, CancellationToken cancellationToken = default) =>
        ValueTask.CompletedTask;
}
