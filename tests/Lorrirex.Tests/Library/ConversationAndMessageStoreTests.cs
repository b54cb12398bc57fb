/*
 * Tests the in-memory conversation and message stores and the default conversation policy. The
 * first test saves a group with an owner, a member and a removed participant. It then asks the
 * policy and the store what each endpoint may do. The second test appends, edits and searches
 * messages. Edits keep their sequence but get a new revision, and change queries, by global cursor
 * or by per-conversation cursor, return only what moved.
 */
using System.Text;

namespace Lorrirex.Tests.Library;

public sealed class ConversationAndMessageStoreTests
{
    /// <summary>
    /// Fixed endpoints shared by both tests; Dave is never a participant.
    /// </summary>
    private static readonly EndpointAddress Alice = new("alice");
    private static readonly EndpointAddress Bob = new("bob");
    private static readonly EndpointAddress Carol = new("carol");
    private static readonly EndpointAddress Dave = new("dave");

    [Fact]
    public async Task PolicyDecidesWhoMaySendManageLeaveAndRead()
    {
        var store = new InMemoryConversationStore();
        await store.SaveAsync(new Conversation
        {
            Id = "team",
            Kind = ConversationKind.Group,
            Title = "Team",
            Participants =
            [
                new ConversationParticipant { Endpoint = Alice, Role = ConversationRole.Owner },
                new ConversationParticipant { Endpoint = Bob },
                new ConversationParticipant { Endpoint = Carol, Status = ConversationParticipantStatus.Removed },
            ],
        });
        var conversation = (await store.GetAsync("team"))!;
        IConversationPolicy policy = DefaultConversationPolicy.Instance;

        Assert.True(await policy.CanSendAsync(conversation, Bob));
        // Carol is listed but marked Removed, so she is denied sending and, below, left out of the
        // participant listing.
        Assert.False(await policy.CanSendAsync(conversation, Carol));
        // Only the owner may manage participants; Bob has the default role.
        Assert.True(await policy.CanManageParticipantsAsync(conversation, Alice));
        Assert.False(await policy.CanManageParticipantsAsync(conversation, Bob));
        Assert.True(await policy.CanLeaveAsync(conversation, Bob));
        // The last owner may not leave while others remain.
        Assert.False(await policy.CanLeaveAsync(conversation, Alice));
        Assert.True(await policy.CanReadAsync(conversation, Bob));
        Assert.False(await policy.CanReadAsync(conversation, Dave));

        Assert.Equal("team", Assert.Single(await store.ListForParticipantAsync(Bob, 10)).Id);
        Assert.Empty(await store.ListForParticipantAsync(Carol, 10));
        // The watermark only moves forward: m2 at position 2 is accepted, then m1 at position 1 is
        // refused.
        Assert.True(await store.UpdateReadWatermarkAsync("team", Bob, "m2", 2));
        Assert.False(await store.UpdateReadWatermarkAsync("team", Bob, "m1", 1));
    }

    [Fact]
    public async Task MessagesAppendEditSyncAndSearch()
    {
        var store = new InMemoryMessageStore();
        var first = (await store.AppendAsync(Text("c1", "Hello world"))).Message;
        var second = (await store.AppendAsync(Text("c1", "Second note"))).Message;
        var other = (await store.AppendAsync(Text("c2", "Hello there"))).Message;
        // Appending a message already stored adds no second copy; Created reports false.
        Assert.False((await store.AppendAsync(first)).Created);
        // cursor is the latest revision after the three appends, so anything changed later comes
        // after it.
        var cursor = await store.GetLatestRevisionAsync();

        // SaveAsync replaces the stored message with the edited payload and keeps its place in
        // sequence.
        var edited = await store.SaveAsync(first with { Envelope = first.Envelope with { Payload = "Hello edited world"u8.ToArray() } });

        Assert.Equal(first.Sequence, edited.Sequence);
        Assert.True(edited.Revision > cursor);
        // Each revision points back to the previous one in the same conversation.
        Assert.Equal(second.Revision, edited.PreviousRevision);

        // Only the edit happened after cursor, so one message comes back across both
        // conversations.
        var changed = await store.ListChangedAfterAsync(["c1", "c2"], cursor, 10);
        Assert.Equal(first.Envelope.MessageId, Assert.Single(changed).Envelope.MessageId);
        // For c1, starting from first's original revision returns second and then the edit, in
        // revision order. For c2, nothing is newer than other's revision, so no key appears for
        // it.
        var perConversation = await store.ListChangesPerConversationAsync(
            [new SyncCursor("c1", first.Revision), new SyncCursor("c2", other.Revision)], 10);
        Assert.Equal([second.Revision, edited.Revision], perConversation["c1"].Select(message => message.Revision));
        Assert.False(perConversation.ContainsKey("c2"));

        // The query is trimmed and matched without regard to case. other comes before first even
        // though first was edited later, and the edited text still contains hello.
        var hits = await store.SearchAsync(["c1", "c2"], " HELLO ", 10);
        Assert.Equal([other.Envelope.MessageId, first.Envelope.MessageId], hits.Select(message => message.Envelope.MessageId));
        // Search looks only inside the listed conversations, and a blank query returns nothing.
        Assert.Empty(await store.SearchAsync(["c2"], "edited", 10));
        Assert.Empty(await store.SearchAsync(["c1"], "   ", 10));
    }

    /// <summary>
    /// Builds an incoming text message from Alice addressed to the whole conversation, with a UTF-8
    /// payload and status Received.
    /// </summary>
    private static StoredMessage Text(string conversationId, string text) =>
        StoredMessage.Incoming(
            MessageEnvelope.Create(conversationId, Alice, MessageRecipient.Conversation(conversationId), "text/plain", Encoding.UTF8.GetBytes(text), payloadEncoding: PayloadEncoding.Utf8Text),
            DeliveryStatus.Received);
}
