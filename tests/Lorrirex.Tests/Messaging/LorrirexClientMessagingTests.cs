/*
 * End-to-end messaging between the two ClientPair clients over their transports. The tests follow
 * a text message and its delivery receipt, then edit, reaction and delete envelopes. Typing and
 * location notices are delivered but not stored. Messages are resent after the transport was down
 * or when no receipt came. A signed envelope whose payload was changed after signing is refused.
 * pair.Bob.Received collects the envelopes raised on Bob's side.
 */
using System.Text;

namespace Lorrirex.Tests.Messaging;

public sealed class LorrirexClientMessagingTests
{
    private const string Chat = ClientPair.ConversationId;

    [Fact]
    public async Task Text_arrives_at_the_peer_and_its_receipt_at_the_sender()
    {
        await using var pair = await ClientPair.StartAsync();
        var receipts = new List<DeliveryReceipt>();
        pair.Alice.Client.ReceiptReceived += (_, args, _) =>
        {
            receipts.Add(args.Receipt);
            return ValueTask.CompletedTask;
        };

        var sent = await pair.Alice.Client.SendTextAsync(Chat, "hello Bob");

        // Bob stores the message as incoming under the sender's message id.
        var received = Assert.Single(pair.Bob.Received);
        Assert.Equal("hello Bob", received.Envelope.GetTextPayload());
        Assert.Equal(MessageDirection.Incoming, (await pair.Bob.Client.Messages.GetAsync(sent.MessageId))!.Direction);
        // Bob's receipt reaches Alice and marks her copy Delivered, and nothing comes back into
        // Alice's own received list.
        var receipt = Assert.Single(receipts);
        Assert.Equal((sent.MessageId, DeliveryStatus.Delivered, "bob"), (receipt.MessageId, receipt.Status, receipt.ReportedBy.Id));
        Assert.Equal(DeliveryStatus.Delivered, (await pair.Alice.Client.Messages.GetAsync(sent.MessageId))!.Status);
        Assert.Empty(pair.Alice.Received);
    }

    [Fact]
    public async Task Edit_delete_and_reaction_envelopes_arrive_and_are_stored()
    {
        await using var pair = await ClientPair.StartAsync();
        var alice = pair.Alice.Client;
        var original = await alice.SendTextAsync(Chat, "helo");

        // Edit, reaction and delete each travel as their own envelope, and Bob's list shows them
        // in send order.
        await alice.SendEditAsync(Chat, original.MessageId, "hello");
        await alice.SendReactionAsync(Chat, original.MessageId, "👍");
        await alice.SendDeleteAsync(Chat, original.MessageId);

        Assert.Equal(
            [LorrirexPayloadTypes.Text, LorrirexPayloadTypes.Edit, LorrirexPayloadTypes.Reaction, LorrirexPayloadTypes.Delete],
            pair.Bob.Received.Select(args => args.Envelope.PayloadType));
        // The edit payload is JSON with web defaults, holding the original message id and the new
        // text.
        Assert.Equal(new MessageEditRequest(original.MessageId, "hello"), pair.Bob.Received[1].Envelope.GetJsonPayload<MessageEditRequest>(new(System.Text.Json.JsonSerializerDefaults.Web)));
        // Every one of these envelopes is kept in Bob's message store.
        foreach (var args in pair.Bob.Received)
        {
            Assert.True(await pair.Bob.Client.Messages.ContainsAsync(args.Envelope.MessageId));
        }
    }

    [Fact]
    public async Task Typing_and_location_arrive_but_are_not_stored()
    {
        await using var pair = await ClientPair.StartAsync();
        var now = DateTimeOffset.UtcNow;

        await pair.Alice.Client.SendTypingAsync(Chat);
        await pair.Alice.Client.SendLocationAsync(new LocationNotice(Chat, "alice", 52.1, 4.3, 10, now, now.AddMinutes(15)));

        Assert.Equal([LorrirexPayloadTypes.Typing, LorrirexPayloadTypes.Location], pair.Bob.Received.Select(args => args.Envelope.PayloadType));
        // A latest sequence of 0 on both sides means neither notice reached either store.
        Assert.Equal(0, await pair.Bob.Client.Messages.GetLatestSequenceAsync());
        Assert.Equal(0, await pair.Alice.Client.Messages.GetLatestSequenceAsync());
    }

    [Fact]
    public async Task A_message_queued_while_the_transport_is_down_is_resent_when_it_comes_back()
    {
        // A short retry interval lets the background resend run within the test's wait.
        await using var pair = await ClientPair.StartAsync(new MessageRetryOptions { Interval = TimeSpan.FromMilliseconds(20) });
        // Continuations run asynchronously so the test does not resume inside the event handler.
        var resent = new TaskCompletionSource<MessageResentEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        pair.Alice.Client.MessageResent += (_, args, _) =>
        {
            resent.TrySetResult(args);
            return ValueTask.CompletedTask;
        };
        await pair.Alice.Transport.StopAsync();
        Assert.False(pair.Alice.Client.IsRunning);

        // Sending now throws, but the exception carries the message id, and the message stays
        // stored as Queued, ready to be resent.
        var queued = await Assert.ThrowsAsync<NoTransportAvailableException>(() => pair.Alice.Client.SendTextAsync(Chat, "are you there?").AsTask());
        Assert.Equal(DeliveryStatus.Queued, (await pair.Alice.Client.Messages.GetAsync(queued.MessageId))!.Status);
        await pair.Alice.Transport.StartAsync();

        // Waits at most ten seconds for the retry loop to resend once the transport is back, then
        // checks which transport carried the message.
        var args = await resent.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((queued.MessageId, pair.Alice.Transport.Name), (args.MessageId, args.TransportName));
        // The resend came from the background retry rather than from the test's own call, so Bob's
        // list is read under its lock.
        lock (pair.Bob.Received)
        {
            Assert.Equal("are you there?", Assert.Single(pair.Bob.Received).Envelope.GetTextPayload());
        }
    }

    [Fact]
    public async Task RetryUnconfirmedAsync_sends_again_what_no_receipt_confirmed()
    {
        await using var pair = await ClientPair.StartAsync();
        var resent = 0;
        pair.Alice.Client.MessageResent += (_, _, _) =>
        {
            resent++;
            return ValueTask.CompletedTask;
        };
        // With Bob's transport down, Alice's send succeeds but stays Submitted, since no receipt
        // comes back.
        await pair.Bob.Transport.StopAsync();
        var unconfirmed = await pair.Alice.Client.SendTextAsync(Chat, "lost on the way");
        Assert.Equal(DeliveryStatus.Submitted, (await pair.Alice.Client.Messages.GetAsync(unconfirmed.MessageId))!.Status);
        await pair.Bob.Transport.StartAsync();

        // The manual pass resends the unconfirmed message now that Bob is reachable.
        await pair.Alice.Client.RetryUnconfirmedAsync();
        // Bob's receipt confirmed it, so a second pass has nothing left to send.
        await pair.Alice.Client.RetryUnconfirmedAsync();

        // Bob received the message exactly once, and his receipt moved it to Delivered.
        Assert.Equal(1, resent);
        Assert.Equal(unconfirmed.MessageId, Assert.Single(pair.Bob.Received).Envelope.MessageId);
        Assert.Equal(DeliveryStatus.Delivered, (await pair.Alice.Client.Messages.GetAsync(unconfirmed.MessageId))!.Status);
    }

    [Fact]
    public async Task A_tampered_signed_envelope_is_refused()
    {
        await using var pair = await ClientPair.StartAsync();
        var alice = pair.Alice.Client;
        await alice.SendTextAsync(Chat, "signed");
        // Builds and signs a fresh envelope, then swaps the payload on the signed copy so the
        // signature no longer matches.
        var envelope = await alice.CreateEnvelopeAsync(Chat, LorrirexPayloadTypes.Text, Encoding.UTF8.GetBytes("pay 5"), PayloadEncoding.Utf8Text);
        var tampered = await pair.Alice.Protector.ProtectAsync(envelope) with { Payload = Encoding.UTF8.GetBytes("pay 500") };

        // Sent straight on Alice's transport, bypassing her client, so only Bob's checks stand
        // between it and his store.
        await pair.Alice.Transport.SendAsync(tampered);

        // Only the earlier, untouched message reached Bob; the tampered one was neither delivered
        // nor stored.
        Assert.Equal("signed", Assert.Single(pair.Bob.Received).Envelope.GetTextPayload());
        Assert.False(await pair.Bob.Client.Messages.ContainsAsync(tampered.MessageId));
    }
}
