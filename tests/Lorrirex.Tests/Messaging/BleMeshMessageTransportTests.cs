/*
 * Runs two BLE mesh transports over an in-memory radio pair whose small packet limit forces one
 * envelope to travel as several fragments. After the send, every fragment is delivered a second
 * time. The receiver must reassemble and raise MessageReceived exactly once, with the message id,
 * creation time, a header and the payload unchanged. LinkedRadio hands each packet straight to the
 * other radio's PacketReceived handler, so delivery happens inside the sender's call.
 */
using System.Text;

namespace Lorrirex.Tests.Messaging;

public sealed class BleMeshMessageTransportTests
{
    [Fact]
    public async Task Two_mesh_transports_carry_a_fragmented_envelope_once()
    {
        // 96 bytes per packet is far below the 400-byte payload, so the envelope must be split;
        // the assertion below requires more than two fragments.
        var (radioA, radioB) = LinkedRadio.Pair(maxPacketBytes: 96);
        await using var sender = new BleMeshMessageTransport(radioA);
        await using var receiver = new BleMeshMessageTransport(radioB);
        var received = new List<MessageEnvelope>();
        receiver.MessageReceived += (_, args, _) =>
        {
            received.Add(args.Envelope);
            return ValueTask.CompletedTask;
        };
        await sender.StartAsync();
        await receiver.StartAsync();
        var envelope = MessageEnvelope.Create(
            "chat",
            new EndpointAddress("alice"),
            MessageRecipient.Group("chat"),
            LorrirexPayloadTypes.Text,
            Encoding.UTF8.GetBytes(new string('x', 400)),
            payloadEncoding: PayloadEncoding.Utf8Text,
            headers: new Dictionary<string, string> { [LorrirexHeaders.ClientMessageType] = "text" });

        await sender.SendAsync(envelope);
        // Copied to an array first, because re-sending below appends to SentPackets and the list
        // must not change while it is being enumerated.
        var fragments = radioA.SentPackets.ToArray();
        // The same fragments again, as a flood echo would bring them.
        foreach (var packet in fragments)
        {
            await radioA.TrySendAsync(radioB.Id, packet);
        }

        Assert.True(fragments.Length > 2);
        var arrived = Assert.Single(received);
        // Checks in one comparison that the id, creation time and custom header all survive
        // fragmentation.
        Assert.Equal((envelope.MessageId, envelope.CreatedAt, "text"), (arrived.MessageId, arrived.CreatedAt, arrived.Headers[LorrirexHeaders.ClientMessageType]));
        Assert.Equal(envelope.Payload, arrived.Payload);
    }

    /// <summary>One end of a two-radio link: what one end sends, the other receives at once.</summary>
    private sealed class LinkedRadio(string id, int maxPacketBytes) : IBleMeshRadio
    {
        /// <summary>
        /// Set only by Pair; a radio built any other way has no peer and would fail on send or on
        /// ConnectedPeers.
        /// </summary>
        private LinkedRadio _other = null!;

        public string Id { get; } = id;

        /// <summary>
        /// Copies of every packet this end sent, replays included, so the test can inspect and
        /// resend them.
        /// </summary>
        public List<byte[]> SentPackets { get; } = [];

        public bool IsAvailable => true;

        public int MaxPacketBytes { get; } = maxPacketBytes;

        public IReadOnlyList<string> ConnectedPeers => [_other.Id];

        /// <summary>
        /// Peer connection events are accepted and ignored, since the pair counts as always
        /// connected.
        /// </summary>
        public event EventHandler<BleMeshPeerEventArgs> PeerConnected { add { } remove { } }

        public event EventHandler<BleMeshPeerEventArgs> PeerDisconnected { add { } remove { } }

        public event EventHandler<BleMeshPacketReceivedEventArgs>? PacketReceived;

        /// <summary>
        /// Creates both ends and points each one at the other.
        /// </summary>
        public static (LinkedRadio, LinkedRadio) Pair(int maxPacketBytes)
        {
            var a = new LinkedRadio("radio-a", maxPacketBytes);
            var b = new LinkedRadio("radio-b", maxPacketBytes);
            (a._other, b._other) = (b, a);
            return (a, b);
        }

        public ValueTask StartAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

        public ValueTask StopAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

        /// <summary>
        /// The peer id is ignored: the packet is recorded and raised synchronously at the other
        /// end, and the send always reports success.
        /// </summary>
        public ValueTask<bool> TrySendAsync(string peerId, ReadOnlyMemory<byte> packet, CancellationToken cancellationToken = default)
        {
            SentPackets.Add(packet.ToArray());
            // Each side gets its own array copy, so the receiver cannot alter the recorded packet.
            _other.PacketReceived?.Invoke(this, new BleMeshPacketReceivedEventArgs(Id, packet.ToArray()));
            return ValueTask.FromResult(true);
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
