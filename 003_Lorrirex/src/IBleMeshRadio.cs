/*
 * Contract for a disposable packet radio. It is started and stopped asynchronously, reports
 * availability, a packet size cap and connected peer ids, raises peer and packet events, and
 * offers a per-peer send that returns a success flag.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Lorrirex;

public interface IBleMeshRadio : IAsyncDisposable
{
    bool IsAvailable { get; }

    int MaxPacketBytes { get; }
    IReadOnlyList<string> ConnectedPeers { get; }

    event EventHandler<BleMeshPeerEventArgs> PeerConnected;
    event EventHandler<BleMeshPeerEventArgs> PeerDisconnected;
    event EventHandler<BleMeshPacketReceivedEventArgs> PacketReceived;

    ValueTask StartAsync(CancellationToken cancellationToken = default);
    ValueTask StopAsync(CancellationToken cancellationToken = default);

    ValueTask<bool> TrySendAsync(
        string peerId,
        ReadOnlyMemory<byte> packet,
        CancellationToken cancellationToken = default);
}
