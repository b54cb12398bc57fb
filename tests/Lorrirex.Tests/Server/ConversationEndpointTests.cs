/*
 * Tests the conversation endpoints: the group lifecycle, pinning, message listing, search and read
 * marks, creation policy with a single direct conversation per pair, and role checks for
 * participant changes. CreateGroupAsync creates a group and picks it from the returned list by
 * title. Messages are placed with server.AppendAsync straight into server state, not sent through
 * a client.
 */
using System.Text;

namespace Lorrirex.Tests.Server;

public sealed class ConversationEndpointTests
{
    /// <summary>
    /// The response carries a list of conversations, and Single throws unless exactly one has this
    /// title, so titles within a test must be unique.
    /// </summary>
    private static async Task<Conversation> CreateGroupAsync(LorrirexApiClient api, string title = "Team") =>
        (await api.CreateConversationAsync(new LorrirexConversationCreateRequest { Kind = ConversationKind.Group, Title = title }))
            .Conversations.Single(conversation => conversation.Title == title);

    [Fact]
    public async Task CreateInviteChangeRoleLeaveAndDeleteAGroup()
    {
        await using var server = await StandInServer.StartAsync();
        var (alice, _) = await server.RegisterAsync("alice");
        var (bob, bobAuth) = await server.RegisterAsync("bob");
        var group = await CreateGroupAsync(alice);

        // NewContactName "bob" resolves to the registered bob, and the response includes him among
        // Users.
        var invited = await alice.InviteParticipantAsync(group.Id, new LorrirexParticipantInviteRequest { NewContactName = "bob" });
        Assert.Equal(2, invited.Conversations.Single().Participants.Count);
        Assert.Contains(invited.Users, user => user.Id == bobAuth.User.Id);
        var promoted = await alice.UpdateParticipantRoleAsync(group.Id, "bob", ConversationRole.Admin);
        Assert.Equal(ConversationRole.Admin, promoted.Conversations.Single().FindParticipant(bobAuth.User.Address)!.Role);
        // Once promoted to Admin, bob can rename the group.
        Assert.Equal("Crew", (await bob.UpdateConversationAsync(group.Id, new LorrirexConversationUpdateRequest { Title = "Crew" })).Conversations.Single().Title);

        // Leaving drops the group from bob's list, while alice still sees him with status Removed.
        Assert.Empty((await bob.LeaveConversationAsync(group.Id)).Conversations);
        Assert.Equal(ConversationParticipantStatus.Removed, (await alice.GetBootstrapAsync()).Conversations.Single().FindParticipant(bobAuth.User.Address)!.Status);
        Assert.Empty((await alice.DeleteConversationAsync(group.Id)).Conversations);
        // Deleting removes the record from the server's store, not just from alice's list.
        Assert.Null(await server.State.Conversations.GetAsync(group.Id));
    }

    [Fact]
    public async Task PinAndUnpinAMessage()
    {
        await using var server = await StandInServer.StartAsync();
        var (alice, auth) = await server.RegisterAsync("alice");
        var group = await CreateGroupAsync(alice);
        var message = await server.AppendAsync(group.Id, auth.User, "text/plain", "hello"u8.ToArray());

        var pinned = await alice.SetPinnedAsync(group.Id, message.MessageId, pinned: true);
        Assert.True(ConversationPins.IsPinned(pinned.Conversations.Single(), message.MessageId));
        var unpinned = await alice.SetPinnedAsync(group.Id, message.MessageId, pinned: false);
        Assert.Empty(ConversationPins.Read(unpinned.Conversations.Single()));
        // Pinning an id with no stored message is refused.
        await Assert.ThrowsAsync<HttpRequestException>(() => alice.SetPinnedAsync(group.Id, "no-such-message", pinned: true).AsTask());
    }

    [Fact]
    public async Task ListSearchAndMarkReadMessages()
    {
        await using var server = await StandInServer.StartAsync();
        var (alice, aliceAuth) = await server.RegisterAsync("alice");
        var (bob, bobAuth) = await server.RegisterAsync("bob");
        var (carol, _) = await server.RegisterAsync("carol");
        var group = await CreateGroupAsync(alice);
        // bob is invited by user id; carol stays outside the group.
        await alice.InviteParticipantAsync(group.Id, new LorrirexParticipantInviteRequest { ParticipantUserId = bobAuth.User.Id });
        var first = await server.AppendAsync(group.Id, aliceAuth.User, "text/plain", Encoding.UTF8.GetBytes("lunch at noon"));
        await server.AppendAsync(group.Id, aliceAuth.User, "text/plain", Encoding.UTF8.GetBytes("bring the slides"));

        var listed = await bob.ListMessagesForConversationAsync(group.Id);
        // The two appended messages carry sequences 1 and 2, in append order.
        Assert.Equal([1L, 2L], listed.Select(record => record.Sequence));
        Assert.Equal(first.MessageId, (await bob.SearchMessagesAsync("lunch")).Single().Envelope.MessageId);
        // Both messages start unread for bob. Marking read up to the first leaves 1 unread and
        // records bob's read state at sequence 1.
        Assert.Equal(2, (await bob.GetBootstrapAsync()).UnreadCounts[group.Id]);
        await bob.MarkConversationReadAsync(group.Id, first.MessageId);
        var bootstrap = await bob.GetBootstrapAsync();
        Assert.Equal(1, bootstrap.UnreadCounts[group.Id]);
        Assert.Equal(1, bootstrap.ReadStates[group.Id][bobAuth.User.Id]);
        // The "messages" sequence is 2, matching the two appends.
        Assert.Equal(2, bootstrap.SequenceBySourceEvent["messages"]);

        // For a non-participant, listing is refused but search simply returns nothing.
        await Assert.ThrowsAsync<HttpRequestException>(() => carol.ListMessagesForConversationAsync(group.Id).AsTask());
        Assert.Empty(await carol.SearchMessagesAsync("lunch"));
    }

    [Fact]
    public async Task CreationFollowsTheSettingsAndKeepsOneDirectConversation()
    {
        await using var server = await StandInServer.StartAsync();
        var (alice, _) = await server.RegisterAsync("alice");
        var (bob, bobAuth) = await server.RegisterAsync("bob");
        // Restricts group creation only, so direct conversations can still be created.
        await server.State.Settings.SaveAsync(new LorrirexGlobalSettings { GroupCreation = CreationPolicy.AdminsOnly });

        // The bootstrap capability reflects the policy for alice, who is not an admin.
        Assert.False((await alice.GetBootstrapAsync()).Capabilities.CanCreateGroups);
        await Assert.ThrowsAsync<HttpRequestException>(() => CreateGroupAsync(alice));
        var direct = new LorrirexConversationCreateRequest { Kind = ConversationKind.Direct, ParticipantUserIds = [bobAuth.User.Id] };
        await alice.CreateConversationAsync(direct);
        // Creating the same direct conversation again leaves alice with a single one.
        Assert.Single((await alice.CreateConversationAsync(direct)).Conversations);
        // Naming alice from bob's side by contact name also leaves bob with exactly one direct
        // conversation.
        Assert.Single((await bob.CreateConversationAsync(direct with { ParticipantUserIds = [], NewContactNames = ["alice"] })).Conversations);
    }

    [Fact]
    public async Task ParticipantChangesNeedTheRole()
    {
        await using var server = await StandInServer.StartAsync();
        var (alice, _) = await server.RegisterAsync("alice");
        var (bob, _) = await server.RegisterAsync("bob");
        var (carol, _) = await server.RegisterAsync("carol");
        var group = await CreateGroupAsync(alice);
        await alice.InviteParticipantAsync(group.Id, new LorrirexParticipantInviteRequest { NewContactName = "bob" });

        // Refusals in turn: an outsider cannot invite, the member bob cannot invite or remove,
        // alice cannot leave, and bob cannot delete.
        await Assert.ThrowsAsync<HttpRequestException>(() => carol.InviteParticipantAsync(group.Id, new LorrirexParticipantInviteRequest { NewContactName = "carol" }).AsTask());
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.InviteParticipantAsync(group.Id, new LorrirexParticipantInviteRequest { NewContactName = "carol" }).AsTask());
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.RemoveParticipantAsync(group.Id, "alice").AsTask());
        await Assert.ThrowsAsync<HttpRequestException>(() => alice.LeaveConversationAsync(group.Id).AsTask());
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.DeleteConversationAsync(group.Id).AsTask());

        // The creator can remove bob, after which bob's bootstrap lists no conversations.
        await alice.RemoveParticipantAsync(group.Id, "bob");
        Assert.Empty((await bob.GetBootstrapAsync()).Conversations);
        // alice may remove herself as a participant, which empties her list, even though leaving
        // was refused above.
        Assert.Empty((await alice.RemoveParticipantAsync(group.Id, "alice")).Conversations);
    }
}
