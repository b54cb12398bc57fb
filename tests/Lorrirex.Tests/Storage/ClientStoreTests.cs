/*
 * Tests the client's SQLite-backed conversation, message and user stores. Each test works on a
 * migrated database file in its own temporary directory. OpenAsync builds a new
 * SqliteLorrirexDatabase on that file each time it is called, so a test can reopen the same data
 * through a second object. Each test saves records through a store, then checks listing, paging,
 * counting, update rules and deletes against the expected values.
 */
using System.Text;
using Lorrirex.Storage.Sqlite;

namespace Lorrirex.Tests.Storage;

/// <summary>The client's local stores, opened on one file as ClientStoreFactory opens them.</summary>
public sealed class ClientStoreTests : IDisposable
{
    private static readonly EndpointAddress Alice = new("alice");
    private static readonly EndpointAddress Bob = new("bob");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh directory, and Dispose
    /// removes it with all its contents.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("lorrirex-client-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private async Task<SqliteLorrirexDatabase> OpenAsync()
    {
        // Pooling is off so that no pooled connection keeps the file open when Dispose deletes the
        // directory.
        var database = new SqliteLorrirexDatabase($"Data Source={Path.Combine(_directory, "client.db")};Pooling=False");
        // The schema must exist before a store uses it; when a test reopens the file, migrating it
        // again changes nothing.
        await database.MigrateAsync();
        return database;
    }

    /// <summary>
    /// The title is set to the id; callers pass participants with only the fields that a check
    /// needs.
    /// </summary>
    private static Conversation Group(string id, params ConversationParticipant[] participants) =>
        new() { Id = id, Kind = ConversationKind.Group, Title = id, Participants = participants };

    /// <summary>
    /// Builds a delivered message from Bob whose text is "m" plus the sequence, so sequence 5 gives
    /// "m5". Revision copies Sequence, which gives later revision checks known values. Sequence 0
    /// marks a message with no server sequence yet.
    /// </summary>
    private static StoredMessage Message(string conversationId, long sequence, MessageDirection direction = MessageDirection.Incoming) => new()
    {
        Envelope = MessageEnvelope.Create(conversationId, Bob, MessageRecipient.Group(conversationId), "text/plain", Encoding.UTF8.GetBytes($"m{sequence}")),
        Direction = direction,
        Status = DeliveryStatus.Delivered,
        Sequence = sequence,
        Revision = sequence,
    };

    [Fact]
    public async Task ConversationsAreSavedListedForActiveParticipantsAndKeepReadWatermarksAcrossReopening()
    {
        var store = new SqliteConversationStore(await OpenAsync());
        await store.SaveAsync(Group("older", new ConversationParticipant { Endpoint = Alice }));
        await store.SaveAsync(Group("team",
            new ConversationParticipant { Endpoint = Alice, LastReadMessageId = "m7", LastReadSequence = 7 },
            new ConversationParticipant { Endpoint = Bob, Status = ConversationParticipantStatus.Removed }));

        // Team, saved second, comes before older; a limit of 1 keeps just team.
        Assert.Equal(["team", "older"], (await store.ListForParticipantAsync(Alice, 10)).Select(c => c.Id));
        Assert.Equal(["team"], (await store.ListForParticipantAsync(Alice, 1)).Select(c => c.Id));
        // Bob appears only in team, marked Removed, so no conversation is listed for him.
        Assert.Empty(await store.ListForParticipantAsync(Bob, 10));
        Assert.Equal(2, await store.CountAsync());

        // A snapshot carrying an older watermark does not move it back; the update API only moves forward.
        await store.SaveAsync(Group("team", new ConversationParticipant { Endpoint = Alice, LastReadMessageId = "m3", LastReadSequence = 3 }));
        // The snapshot carrying watermark 3 did not lower the stored 7, so moving to 7 is not
        // forward and returns false; 9 is ahead of it and returns true.
        Assert.False(await store.UpdateReadWatermarkAsync("team", Alice, "m7", 7));
        Assert.True(await store.UpdateReadWatermarkAsync("team", Alice, "m9", 9));
        // The re-save listed only Alice, so Bob is no longer a participant and nothing is updated.
        Assert.False(await store.UpdateReadWatermarkAsync("team", Bob, "m9", 9));

        var reopened = new SqliteConversationStore(await OpenAsync());
        var team = await reopened.GetAsync("team");
        // A single participant shows that the re-save replaced the earlier list instead of merging
        // with it.
        var alice = Assert.Single(team!.Participants);
        // The watermark of 9 set through the update is read back by a new database object, so it
        // was stored in the file.
        Assert.Equal(("m9", 9L), (alice.LastReadMessageId, alice.LastReadSequence));

        await reopened.DeleteAsync("team");
        Assert.Null(await reopened.GetAsync("team"));
        Assert.Equal(["older"], (await reopened.ListForParticipantAsync(Alice, 10)).Select(c => c.Id));
    }

    [Fact]
    public async Task MessagesPageBySequenceAndTakeTheirServerSequenceOnce()
    {
        var store = new SqliteClientMessageStore(await OpenAsync());
        // Ten incoming messages with sequences 1 through 10.
        for (var sequence = 1; sequence <= 10; sequence++)
        {
            await store.SaveAsync(Message("c1", sequence));
        }

        // SaveAsync returns the stored message, which is kept so it can be saved again with a
        // receipt's sequence.
        var pending = await store.SaveAsync(Message("c1", 0, MessageDirection.Outgoing) with { Status = DeliveryStatus.Pending });
        // The three highest sequences below 8 come back oldest first: 5, 6, 7.
        Assert.Equal([5L, 6L, 7L], (await store.ListForConversationAsync("c1", beforeSequence: 8, maxCount: 3)).Select(m => m.Sequence));
        // The newest page, as the client hydrates a conversation; the unsequenced message is not in it.
        Assert.Equal([9L, 10L], (await store.ListForConversationAsync("c1", beforeSequence: long.MaxValue, maxCount: 2)).Select(m => m.Sequence));
        // 10 is the highest; the pending message's 0 does not raise it.
        Assert.Equal(10, await store.GetLatestSequenceAsync());
        // 3 matches sequences 8, 9 and 10, the ones above 7.
        Assert.Equal(3, await store.CountForConversationAsync("c1", 7));

        // The receipt's sequence is stored on the unsequenced message; a stored sequence stays.
        await store.SaveAsync(pending with { Sequence = 11 });
        // This second receipt tries 12 but must not replace the 11 already stored.
        await store.SaveAsync(pending with { Sequence = 12 });
        var stored = await store.GetAsync(pending.Envelope.MessageId);
        // The text is still "m0" from the first save, so only the sequence changed.
        Assert.Equal((11L, "m0"), (stored!.Sequence, stored.Envelope.GetTextPayload()));
        Assert.Equal(11, await store.GetLatestSequenceAsync());

        // As in the in-memory store with server revisions: an older revision is ignored, and a
        // message id cannot move to another conversation.
        var fifth = (await store.ListForConversationAsync("c1", afterSequence: 4, maxCount: 1))[0];
        // Revision 2 is below the stored 5, so the Failed status is not written.
        await store.SaveAsync(fifth with { Revision = 2, Status = DeliveryStatus.Failed });
        Assert.Equal(DeliveryStatus.Delivered, (await store.GetAsync(fifth.Envelope.MessageId))!.Status);
        await Assert.ThrowsAsync<LorrirexConversationException>(async () =>
            await store.SaveAsync(fifth with { Envelope = fifth.Envelope with { ConversationId = "c2" } }));
    }

    [Fact]
    public async Task StatusSyncFlagsOriginsAndConversationDeletes()
    {
        var store = new SqliteClientMessageStore(await OpenAsync());
        // Three messages go into c1: a pending outgoing one, an incoming one with sequence 1, and
        // an incoming one with no sequence. A fourth goes into c2 with sequence 2, so the delete
        // check can show that c2 is kept.
        var outgoing = await store.SaveAsync(Message("c1", 0, MessageDirection.Outgoing) with { Status = DeliveryStatus.Pending });
        var incoming = await store.SaveAsync(Message("c1", 1));
        var relayed = await store.SaveAsync(Message("c1", 0));
        await store.SaveAsync(Message("c2", 2));

        await store.UpdateStatusAsync(outgoing.Envelope.MessageId, DeliveryStatus.Delivered);
        // Submitted, arriving after Delivered, does not replace it.
        await store.UpdateStatusAsync(outgoing.Envelope.MessageId, DeliveryStatus.Submitted);
        Assert.Equal(DeliveryStatus.Delivered, (await store.GetAsync(outgoing.Envelope.MessageId))!.Status);
        // An unknown id throws instead of being ignored.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await store.UpdateStatusAsync("missing", DeliveryStatus.Read));

        // Only outgoing messages are offered for server sync, until the flag is cleared.
        await store.SetNeedsServerSyncAsync(outgoing.Envelope.MessageId, true);
        // The flag is set on the incoming message too, but the next check shows it is not offered
        // for sync.
        await store.SetNeedsServerSyncAsync(incoming.Envelope.MessageId, true);
        Assert.Equal([outgoing.Envelope.MessageId], (await store.GetNeedingServerSyncAsync(10)).Select(m => m.Envelope.MessageId));
        await store.SetNeedsServerSyncAsync(outgoing.Envelope.MessageId, false);
        Assert.Empty(await store.GetNeedingServerSyncAsync(10));
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await store.SetNeedsServerSyncAsync("missing", true));

        // An unknown id gets no key at all, while a known message with no origin maps to null.
        var origins = await store.GetOriginsAsync([outgoing.Envelope.MessageId, incoming.Envelope.MessageId, relayed.Envelope.MessageId, "missing"]);
        // The incoming message saved without a sequence reports Mesh.
        Assert.Equal(DeliveryOrigin.Mesh, origins[relayed.Envelope.MessageId]);
        Assert.Null(origins[incoming.Envelope.MessageId]);
        Assert.Null(origins[outgoing.Envelope.MessageId]);
        Assert.False(origins.ContainsKey("missing"));

        // The count returned is the three c1 messages.
        Assert.Equal(3, await store.DeleteForConversationAsync("c1"));
        Assert.False(await store.ContainsAsync(incoming.Envelope.MessageId));
        // With c1's sequence 1 deleted, the latest falls back to c2's 2.
        Assert.Equal(2, await store.GetLatestSequenceAsync());
    }

    [Fact]
    public async Task UserStoreTakesTheUsersContactsAndDevicesTheClientCaches()
    {
        var store = new SqliteUserStore(await OpenAsync(), mirrorsServerDirectory: true);
        var carol = LorrirexUser.Create("Carol", "carol");
        // An id that has not been saved yields null, not an exception.
        Assert.Null(await store.GetUserAsync(carol.Id));

        await store.SaveUserAsync(carol);
        // The public key is set with a with-expression and has to come back from the lookup by
        // user.
        await store.SaveDeviceAsync(LorrirexDevice.Create(carol.Id, "Laptop", "d1") with { PublicKey = "key" });

        Assert.Equal("Carol", (await store.GetUserAsync(carol.Id))!.DisplayName);
        var device = Assert.Single(await store.GetDevicesForUserAsync(carol.Id));
        Assert.Equal(("d1", "key"), (device.Id, device.PublicKey));
    }
}
