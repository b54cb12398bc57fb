/*
 * Checks how LorrirexMessagingClient handles inbound envelopes, depending on whether the transport
 * reports it can reach a server. Over a peer link the client passes on only messages from
 * conversation participants, drops receipts and sends no acknowledgements. Over a server link it
 * stores revisions and replaces a stored copy only when the revision grows. Each test builds Bob's
 * client through StartBobAsync on a single ScriptedTransport. It then pushes envelopes by hand
 * with DeliverAsync and inspects the store, the recorded MessageReceived arguments and the
 * transport's Sent list.
 */
using System.Text;
using System.Text.Json;
using Lorrirex.Serialization;

namespace Lorrirex.Tests.Messaging;

public sealed class LorrirexMessagingClientRulesTests
{
    private static readonly EndpointAddress Alice = new("alice");
    private static readonly EndpointAddress Bob = new("bob");

    [Fact]
    public async Task Peer_transports_carry_only_participants_messages_and_never_server_notices()
    {
        // canReachServer false makes the capabilities report a peer link, which is the condition
        // this test's rules depend on.
        var peer = new ScriptedTransport(canReachServer: false);
        var (client, store, received) = await StartBobAsync(peer);
        // Counts ReceiptReceived raises; the receipt delivered below must leave this at zero.
        var receipts = 0;
        client.ReceiptReceived += (_, _, _) =>
        {
            receipts++;
            return ValueTask.CompletedTask;
        };
        // fromAlice is delivered twice below. The single entry left in received shows that the
        // second copy, which has the same MessageId, is not raised again.
        var fromAlice = Text(Alice, "hi");
        var receipt = MessageEnvelope.Create("chat", Alice, MessageRecipient.User("bob"), LorrirexPayloadTypes.Receipt,
            JsonSerializer.SerializeToUtf8Bytes(new DeliveryReceipt("m1", DeliveryStatus.Read, Alice, DateTimeOffset.UtcNow), LorrirexJson.Web));

        await peer.DeliverAsync(new MessageReceivedEventArgs(fromAlice));
        // mallory is not among the participants of the "chat" conversation saved in StartBobAsync,
        // so this message must not reach MessageReceived.
        await peer.DeliverAsync(new MessageReceivedEventArgs(Text(new EndpointAddress("mallory"), "let me in")));
        await peer.DeliverAsync(new MessageReceivedEventArgs(receipt));
        await peer.DeliverAsync(new MessageReceivedEventArgs(fromAlice));

        // Four deliveries yield one event. mallory is not a participant, the receipt is not raised
        // as a message, and the repeat shares Alice's MessageId.
        Assert.Equal(fromAlice.MessageId, Assert.Single(received).Envelope.MessageId);
        Assert.Equal(0, receipts);
        // Only a server can relay a receipt back, so nothing is acknowledged over a peer link.
        Assert.Empty(peer.Sent);
        // The accepted message is stored even though no acknowledgement goes out.
        Assert.True(await store.ContainsAsync(fromAlice.MessageId));
    }

    [Fact]
    public async Task A_server_update_replaces_the_stored_copy_only_when_its_revision_advances()
    {
        var server = new ScriptedTransport(canReachServer: true);
        var (_, store, received) = await StartBobAsync(server);
        var original = Text(Alice, "first");

        // Sequence 3, revision 5 is the baseline copy, kept because the store was built with
        // serverRevisions.
        await server.DeliverAsync(new MessageReceivedEventArgs(original) { Sequence = 3, Revision = 5 });
        // Revision 4 is below the stored 5, so this update is dropped. It is not raised, and
        // "stale" never replaces the stored text.
        await server.DeliverAsync(new MessageReceivedEventArgs(original with { Payload = Encoding.UTF8.GetBytes("stale") }) { Sequence = 3, Revision = 4, IsUpdate = true });
        // Revision 6 advances past 5, so this edit replaces the stored payload and is raised with
        // IsUpdate true.
        await server.DeliverAsync(new MessageReceivedEventArgs(original with { Payload = Encoding.UTF8.GetBytes("edited") }) { Sequence = 3, Revision = 6, IsUpdate = true });

        Assert.Equal([false, true], received.Select(args => args.IsUpdate));
        var stored = (await store.GetAsync(original.MessageId))!;
        Assert.Equal(("edited", 6L, 3L), (stored.Envelope.GetTextPayload(), stored.Revision, stored.Sequence));
        // The first delivery, and only it, was acknowledged to Alice on the server transport.
        var ack = Assert.Single(server.Sent).GetJsonPayload<DeliveryReceipt>(LorrirexJson.Web)!;
        Assert.Equal((original.MessageId, DeliveryStatus.Delivered), (ack.MessageId, ack.Status));
    }

    /// <summary>
    /// Addresses the envelope to group "chat", the conversation StartBobAsync saves, so the sender
    /// is judged against its participants, Alice and Bob.
    /// </summary>
    private static MessageEnvelope Text(EndpointAddress sender, string text)
        => MessageEnvelope.Create("chat", sender, MessageRecipient.Group("chat"), LorrirexPayloadTypes.Text, Encoding.UTF8.GetBytes(text), payloadEncoding: PayloadEncoding.Utf8Text);

    /// <summary>
    /// Saves a group "chat" with Alice and Bob as participants, starts Bob's client on the given
    /// transport, and returns the client, its store and the list of raised MessageReceived
    /// arguments.
    /// </summary>
    private static async Task<(LorrirexMessagingClient, InMemoryMessageStore, List<MessageReceivedEventArgs>)> StartBobAsync(IMessageTransport transport)
    {
        var conversations = new InMemoryConversationStore();
        await conversations.SaveAsync(new Conversation
        {
            Id = "chat",
            Kind = ConversationKind.Group,
            Title = "Chat",
            Participants = [new ConversationParticipant { Endpoint = Alice }, new ConversationParticipant { Endpoint = Bob }],
        });
        var store = new InMemoryMessageStore(serverRevisions: true);
        // PeerTrustOptions names Bob as the local user and supplies the conversation store that
        // holds the participant list the peer test depends on.
        var client = new LorrirexMessagingClient([transport], store, null, null, null, new PeerTrustOptions { LocalUser = Bob, ConversationStore = conversations });
        var received = new List<MessageReceivedEventArgs>();
        // Records each raised argument in order, so tests can assert on both count and IsUpdate.
        client.MessageReceived += (_, args, _) =>
        {
            received.Add(args);
            return ValueTask.CompletedTask;
        };
        // ScriptedTransport.DeliverAsync invokes MessageReceived with the null-forgiving operator,
        // so the client must be subscribed before a test delivers anything.
        await client.StartAsync();
        return (client, store, received);
    }
}
