/*
 * Drives SocketUser instances through the full client stack against an in-process server and
 * checks what arrives over the WebSocket. This covers receipts, revisions from reactions, edits
 * and deletes, relayed-only notices, catch-up after reconnect, sync of a missed revision, send
 * failures, authentication failures and a replaced connection. Each test registers its users and
 * creates a conversation through the API, then connects each user, which loads the bootstrap into
 * local stores before starting the client. Socket events arrive asynchronously, so assertions
 * first wait with WaitUntilAsync on the queues that SocketUser fills from client and transport
 * events.
 */
using System.Net;
using Lorrirex.Serialization;
using Lorrirex.Tests.Server;
using static Lorrirex.Tests.Socket.SocketUser;

namespace Lorrirex.Tests.Socket;

public sealed class SocketMessagingTests
{
    [Fact]
    public async Task A_text_arrives_with_receipts_to_the_sender_and_is_then_listed_and_found()
    {
        await using var server = await StandInServer.StartAsync();
        await using var alice = await RegisterAsync(server, "alice");
        await using var bob = await RegisterAsync(server, "bob");
        // The conversation exists before either user connects, so both bootstraps already contain
        // it.
        var chat = await alice.CreateConversationAsync(ConversationKind.Direct, bob);
        await alice.ConnectAsync();
        await bob.ConnectAsync();

        var sent = await alice.Client.SendTextAsync(chat, "hello Bob");

        // The test waits for Bob's Delivered receipt, and the assertions after it expect Bob's
        // copy and the server's Received receipt to be in place by then.
        await WaitUntilAsync(() => alice.Receipts.Any(receipt => receipt.MessageId == sent.MessageId && receipt.Status == DeliveryStatus.Delivered));
        var received = Assert.Single(bob.Received, args => args.Envelope.MessageId == sent.MessageId);
        Assert.Equal(("hello Bob", false), (received.Envelope.GetTextPayload(), received.IsUpdate));
        // Alice gets two receipts. The Received one is reported by the service and carries the
        // sequence and revision Bob saw; the Delivered one is reported by Bob's user id.
        var serverReceipt = Assert.Single(alice.Receipts, receipt => receipt.Status == DeliveryStatus.Received);
        Assert.Equal((received.Sequence, received.Revision, EndpointKind.Service), (serverReceipt.Sequence, serverReceipt.Revision, serverReceipt.ReportedBy.Kind));
        Assert.Equal(bob.Id, Assert.Single(alice.Receipts, receipt => receipt.Status == DeliveryStatus.Delivered).ReportedBy.Id);
        // Alice's local record follows the last receipt to Delivered, and nothing is left waiting
        // for server sync.
        Assert.Equal(DeliveryStatus.Delivered, (await alice.Messages.GetAsync(sent.MessageId))!.Status);
        Assert.Empty(await alice.Messages.GetNeedingServerSyncAsync(10));

        var listed = Assert.Single(await bob.Api.ListMessagesForConversationAsync(chat));
        // The server's copy keeps the sender device id header, and Bob finds it both by listing
        // the conversation and by searching its text.
        Assert.Equal((sent.MessageId, alice.Auth.Device.Id), (listed.Envelope.MessageId, listed.Envelope.Headers[LorrirexHeaders.SenderDeviceId]));
        Assert.Equal(sent.MessageId, Assert.Single(await bob.Api.SearchMessagesAsync("hello")).Envelope.MessageId);
    }

    [Fact]
    public async Task A_reaction_an_edit_and_a_delete_revise_the_message_on_the_other_side()
    {
        await using var server = await StandInServer.StartAsync();
        await using var alice = await RegisterAsync(server, "alice");
        await using var bob = await RegisterAsync(server, "bob");
        var chat = await alice.CreateConversationAsync(ConversationKind.Direct, bob);
        await alice.ConnectAsync();
        await bob.ConnectAsync();
        var id = (await alice.Client.SendTextAsync(chat, "helo")).MessageId;
        // Bob must hold the message before reacting, so that the reaction has a message to revise.
        await WaitUntilAsync(() => bob.Messages.ContainsAsync(id).AsTask());

        // Reactions change only headers: the record keeps its signature and still verifies.
        await bob.Client.SendReactionAsync(chat, id, "👍");
        await WaitUntilAsync(async () => (await alice.Messages.GetAsync(id))!.Envelope.Headers.ContainsKey(LorrirexHeaders.Reactions));
        var reacted = (await alice.Messages.GetAsync(id))!.Envelope;
        // Parsing the headers gives a map from emoji to the ids of the users who reacted, and Bob
        // is the only one.
        Assert.Equal([bob.Id], MessageReactions.Parse(reacted.Headers)["👍"]);
        Assert.NotNull(reacted.Signature);

        // An edit replaces the payload, so the record loses its signature and gains an EditedAt
        // header. Bob receives it as an update of the same id, not as a new message.
        await alice.Client.SendEditAsync(chat, id, "hello");
        await WaitUntilAsync(async () => (await bob.Messages.GetAsync(id))!.Envelope.GetTextPayload() == "hello");
        var edited = (await bob.Messages.GetAsync(id))!.Envelope;
        Assert.Null(edited.Signature);
        Assert.True(edited.Headers.ContainsKey(LorrirexHeaders.EditedAt));
        Assert.True(Assert.Single(bob.Received, args => args.Envelope.MessageId == id && args.Envelope.GetTextPayload() == "hello").IsUpdate);

        // A delete empties the payload and adds the Deleted header, and the server still lists the
        // message under its id as a single record.
        await alice.Client.SendDeleteAsync(chat, id);
        await WaitUntilAsync(async () => (await bob.Messages.GetAsync(id))!.Envelope.Headers.ContainsKey(LorrirexHeaders.Deleted));
        Assert.Empty((await bob.Messages.GetAsync(id))!.Envelope.Payload);
        // Alice's pending revisions must reach the server before the server-side list is checked.
        await WaitUntilAsync(async () => (await alice.Messages.GetNeedingServerSyncAsync(10)).Count == 0);
        Assert.Equal(id, Assert.Single(await bob.Api.ListMessagesForConversationAsync(chat)).Envelope.MessageId);
    }

    [Fact]
    public async Task Typing_and_location_are_relayed_and_not_stored()
    {
        await using var server = await StandInServer.StartAsync();
        await using var alice = await RegisterAsync(server, "alice");
        await using var bob = await RegisterAsync(server, "bob");
        var chat = await alice.CreateConversationAsync(ConversationKind.Direct, bob);
        await alice.ConnectAsync();
        await bob.ConnectAsync();
        // The location notice covers now up to an expiry fifteen minutes later.
        var now = DateTimeOffset.UtcNow;

        await alice.Client.SendTypingAsync(chat);
        await alice.Client.SendLocationAsync(new LocationNotice(chat, alice.Id, 52.1, 4.3, 10, now, now.AddMinutes(15)));

        // Only location is waited for, and typing, which was sent first, is then expected to be
        // present.
        await WaitUntilAsync(() => bob.ReceivedOfType(LorrirexPayloadTypes.Location).Any());
        var typing = Assert.Single(bob.ReceivedOfType(LorrirexPayloadTypes.Typing));
        // Typing reaches Bob from the service endpoint, and the user id inside the payload says
        // who is typing.
        Assert.Equal(EndpointKind.Service, typing.Sender.Kind);
        Assert.Equal((chat, alice.Id), (typing.GetJsonPayload<TypingNotice>(LorrirexJson.Web)!.ConversationId, typing.GetJsonPayload<TypingNotice>(LorrirexJson.Web)!.UserId));
        // Relayed notices carry sequence 0 and are not stored, so neither the server's list nor
        // Bob's latest local sequence moves.
        Assert.Equal(0, Assert.Single(bob.Received, args => args.Envelope.PayloadType == LorrirexPayloadTypes.Location).Sequence);
        Assert.Empty(await bob.Api.ListMessagesForConversationAsync(chat));
        Assert.Equal(0, await bob.Messages.GetLatestSequenceAsync());
    }

    [Fact]
    public async Task Messages_sent_while_offline_arrive_on_reconnect_and_presence_follows_the_socket()
    {
        await using var server = await StandInServer.StartAsync();
        await using var alice = await RegisterAsync(server, "alice");
        await using var bob = await RegisterAsync(server, "bob");
        var chat = await alice.CreateConversationAsync(ConversationKind.Direct, bob);
        await alice.ConnectAsync();
        await bob.ConnectAsync();
        // One sync runs on connect, and waiting for it here is what makes the later count of two
        // mean one more sync after reconnect.
        await WaitUntilAsync(() => bob.Syncs.Count == 1);
        var stoppedAt = DateTimeOffset.UtcNow;

        await bob.Client.StopAsync();
        // Bob must be off the hub before Alice sends, so that both messages are sent while he is
        // offline.
        await WaitUntilAsync(() => !server.State.Hub.IsOnline(bob.Id));
        var sent = new[] { await alice.Client.SendTextAsync(chat, "one"), await alice.Client.SendTextAsync(chat, "two") };
        // The restart reuses Bob's existing client and socket. After catch-up, LastSequence is 2,
        // one for each message.
        await bob.Client.StartAsync();

        await WaitUntilAsync(() => sent.All(message => alice.Receipts.Any(receipt => receipt.MessageId == message.MessageId && receipt.Status == DeliveryStatus.Delivered)));
        Assert.Equal(["one", "two"], bob.ReceivedOfType(LorrirexPayloadTypes.Text).Select(envelope => envelope.GetTextPayload()));
        Assert.Equal(2, bob.Socket.LastSequence);
        await WaitUntilAsync(() => bob.Syncs.Count == 2);
        // Alice sees Bob go online on connect, offline on stop and online again on restart, in
        // that order.
        await WaitUntilAsync(() => alice.ReceivedOfType(LorrirexPayloadTypes.Presence).Count() == 3);
        Assert.Equal(
            [true, false, true],
            alice.ReceivedOfType(LorrirexPayloadTypes.Presence).Select(envelope => envelope.GetJsonPayload<PresenceUpdate>(LorrirexJson.Web)!.IsOnline));
        // Bob's last-seen time is recorded no earlier than the moment he was stopped.
        Assert.True((await alice.Api.GetBootstrapAsync()).LastSeenAt[bob.Id] >= stoppedAt);
    }

    [Fact]
    public async Task A_revision_gap_is_filled_by_a_sync_after_the_grace_period()
    {
        await using var server = await StandInServer.StartAsync();
        await using var alice = await RegisterAsync(server, "alice");
        await using var bob = await RegisterAsync(server, "bob");
        var chat = await alice.CreateConversationAsync(ConversationKind.Direct, bob);
        await alice.ConnectAsync();
        await bob.ConnectAsync();
        var first = await alice.Client.SendTextAsync(chat, "one");
        await WaitUntilAsync(() => bob.Messages.ContainsAsync(first.MessageId).AsTask());

        // Stored without a fan-out: the next message chains from a revision Bob never saw.
        var missed = await server.AppendAsync(chat, alice.Auth.User, LorrirexPayloadTypes.Text, "two"u8.ToArray());
        // This message's revision chains from the missed one. Per the test's name, Bob's client
        // fills the gap with a sync after the grace period.
        await alice.Client.SendTextAsync(chat, "three");

        await WaitUntilAsync(() => bob.Messages.ContainsAsync(missed.MessageId).AsTask());
        Assert.Equal("two", (await bob.Messages.GetAsync(missed.MessageId))!.Envelope.GetTextPayload());
    }

    [Fact]
    public async Task A_send_the_server_refuses_comes_back_as_a_send_failure()
    {
        await using var server = await StandInServer.StartAsync();
        await using var alice = await RegisterAsync(server, "alice");
        await using var bob = await RegisterAsync(server, "bob");
        var group = await alice.CreateConversationAsync(ConversationKind.Group, bob);
        await alice.ConnectAsync();
        await bob.ConnectAsync();

        // Bob learns of his removal through a ConversationChanged notice, and waiting for it means
        // the removal is in place before he sends.
        await alice.Api.RemoveParticipantAsync(group, bob.Id);
        await WaitUntilAsync(() => bob.ReceivedOfType(LorrirexPayloadTypes.ConversationChanged).Any());
        // The send returns locally. The refusal comes back later as a SendFailure notice with the
        // same message id, and nothing is stored for the group.
        var refused = await bob.Client.SendTextAsync(group, "still here?");

        await WaitUntilAsync(() => bob.ReceivedOfType(LorrirexPayloadTypes.SendFailure).Any());
        var failure = bob.ReceivedOfType(LorrirexPayloadTypes.SendFailure).First().GetJsonPayload<SendFailureNotice>(LorrirexJson.Web)!;
        Assert.Equal(refused.MessageId, failure.MessageId);
        Assert.Equal("participant-removed", bob.ReceivedOfType(LorrirexPayloadTypes.ConversationChanged).Single().GetJsonPayload<ConversationChangeNotice>(LorrirexJson.Web)!.ChangeType);
        Assert.Empty(await alice.Api.ListMessagesForConversationAsync(group));
    }

    [Fact]
    public async Task An_invalid_token_raises_AuthenticationFailed_and_stops_only_when_asked()
    {
        await using var server = await StandInServer.StartAsync();
        await using var bob = await RegisterAsync(server, "bob");
        // The server refuses this token, so the socket handshake is answered with 401.
        bob.Api.AccessToken = "not-a-token";

        // With StopOnAuthenticationFailure off, the start returns and the failure is raised with
        // WillRetry true. The client is not left running.
        await bob.StartClientAsync();

        var failure = bob.AuthenticationFailures.First();
        Assert.Equal((HttpStatusCode.Unauthorized, true), (failure.StatusCode, failure.WillRetry));
        Assert.False(bob.Client.IsRunning);

        // With StopOnAuthenticationFailure on, a bare transport starting from sequence 0 throws
        // from StartAsync instead and ends in the Failed state.
        await using var stopping = new WebSocketLorrirexMessageTransport(
            new WebSocketTransportOptions { UriFactory = bob.Api.CreateWebSocketUri, StopOnAuthenticationFailure = true },
            bob.Auth.User.Address,
            0);
        var refused = await Assert.ThrowsAsync<WebSocketAuthenticationException>(() => stopping.StartAsync().AsTask());
        Assert.Equal((HttpStatusCode.Unauthorized, TransportState.Failed), (refused.StatusCode, stopping.State));
    }

    [Fact]
    public async Task Signing_out_the_other_devices_closes_their_sockets_at_once_and_their_reconnect_is_refused()
    {
        await using var server = await StandInServer.StartAsync();
        await using var alice = await RegisterAsync(server, "alice");
        await using var bob = await RegisterAsync(server, "bob");
        await alice.ConnectAsync();
        await bob.ConnectAsync();
        // A second login by Bob opens a separate session, and revoking all sessions from it is
        // expected to end the socket session Bob already has open.
        var bobElsewhere = server.NewClient();
        bobElsewhere.AccessToken = (await bobElsewhere.LoginAsync(new LorrirexLoginRequest("bob", StandInServer.Password))).AccessToken;

        await bobElsewhere.RevokeAllSessionsAsync();

        // Bob's socket is closed by the server and its reconnect fails authentication, while
        // Alice's socket stays started with no closures.
        await WaitUntilAsync(() => !bob.AuthenticationFailures.IsEmpty);
        Assert.NotEmpty(bob.Closures);
        Assert.Empty(alice.Closures);
        Assert.Equal(TransportState.Started, alice.Socket.State);
    }

    [Fact]
    public async Task A_second_connection_of_the_same_device_replaces_the_first()
    {
        await using var server = await StandInServer.StartAsync();
        await using var alice = await RegisterAsync(server, "alice");
        await using var bob = await RegisterAsync(server, "bob");
        var chat = await alice.CreateConversationAsync(ConversationKind.Direct, bob);
        await alice.ConnectAsync();
        await bob.ConnectAsync();
        // This instance shares Bob's token and key but has stores of its own, so each instance
        // shows separately which one received a message.
        await using var bobAgain = bob.SameDevice();

        await bobAgain.ConnectAsync();

        await WaitUntilAsync(() => !bob.Closures.IsEmpty);
        var closed = Assert.Single(bob.Closures);
        // The first connection is closed as "replaced" and, through SocketUser's handler, is not
        // reconnected.
        Assert.Equal(("replaced", false), (closed.Description, closed.Reconnect));
        Assert.Equal((TransportState.Stopped, TransportState.Started), (bob.Socket.State, bobAgain.Socket.State));
        var sent = await alice.Client.SendTextAsync(chat, "which window?");
        await WaitUntilAsync(() => bobAgain.Messages.ContainsAsync(sent.MessageId).AsTask());
        Assert.False(await bob.Messages.ContainsAsync(sent.MessageId));
        // Alice sees a single presence update, so the replacement does not show Bob going offline
        // and back online.
        Assert.Single(alice.ReceivedOfType(LorrirexPayloadTypes.Presence));
    }
}
