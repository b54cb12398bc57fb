namespace Lorrirex.Client.Services;

/// <summary>
/// The mesh radio for platforms without one: never available, sends nothing and raises no events.
/// </summary>
public sealed class NullBleMeshRadio : IBleMeshRadio
{
    public bool IsAvailable => false;

    public int MaxPacketBytes => 0;

    public IReadOnlyList<string> ConnectedPeers => [];

    public event EventHandler<BleMeshPeerEventArgs> PeerConnected
    {
        add { }
        remove { }
    }

    public event EventHandler<BleMeshPeerEventArgs> PeerDisconnected
    {
        add { }
        remove { }
    }

    public event EventHandler<BleMeshPacketReceivedEventArgs> PacketReceived
    {
        add { }
        remove { }
    }

    public ValueTask StartAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

    public ValueTask StopAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

    public ValueTask<bool> TrySendAsync(string peerId, ReadOnlyMemory<byte> packet, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(false);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
