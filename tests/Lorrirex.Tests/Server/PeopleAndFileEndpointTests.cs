/*
 * Tests the server's file, profile, directory and contact endpoints end to end. Each test starts
 * its own StandInServer and registers users through it. It then drives the HTTP API with the
 * signed-in LorrirexApiClient that each registration returns, and calls the server expects to
 * refuse surface as HttpRequestException. Some setup writes straight into server state, such as a
 * stored message or a last-seen time, so the endpoints that read that state can be checked.
 */
using System.Text;

namespace Lorrirex.Tests.Server;

public sealed class PeopleAndFileEndpointTests
{
    [Fact]
    public async Task UploadThenDownloadAFileThatOnlyMembersMayRead()
    {
        await using var server = await StandInServer.StartAsync();
        var (alice, aliceAuth) = await server.RegisterAsync("alice");
        var (bob, bobAuth) = await server.RegisterAsync("bob");
        // The upload reads from this stream, and the downloaded bytes are later compared to it
        // both as text and as raw bytes.
        using var content = new MemoryStream("quarterly numbers"u8.ToArray());

        var uploaded = await alice.UploadFileAsync(content, "report.txt", "text/plain");
        var (bytes, contentType) = await alice.DownloadFileAsync(uploaded.FileId);
        Assert.Equal("quarterly numbers", Encoding.UTF8.GetString(bytes));
        Assert.Equal("text/plain", contentType);
        // Before any conversation links the two users, Bob's download of Alice's file is expected
        // to fail.
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.DownloadFileAsync(uploaded.FileId).AsTask());

        // A direct conversation holding a message whose payload is the serialized FileAttachment
        // is what the final assertion expects to open the file to Bob.
        var direct = await alice.CreateConversationAsync(new LorrirexConversationCreateRequest { Kind = ConversationKind.Direct, ParticipantUserIds = [bobAuth.User.Id] });
        var attachment = new FileAttachment(uploaded.FileId, uploaded.FileName, uploaded.ContentType, uploaded.Size);
        // The message is stored through StandInServer.AppendAsync rather than the socket, with the
        // file payload type and the attachment serialized as JSON.
        await server.AppendAsync(direct.Conversations.Single().Id, aliceAuth.User, "application/vnd.lorrirex.file+json", System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(attachment));
        // Once the attachment message sits in a conversation Bob belongs to, his download returns
        // the same bytes Alice got.
        Assert.Equal(bytes, (await bob.DownloadFileAsync(uploaded.FileId)).Bytes);
    }

    [Fact]
    public async Task ChangeProfileNameAndAvatar()
    {
        await using var server = await StandInServer.StartAsync();
        var (alice, auth) = await server.RegisterAsync("alice");
        var (bob, _) = await server.RegisterAsync("bob");

        // The display name comes back trimmed of its leading and trailing spaces, while the
        // whitespace-only name on the next line is rejected.
        Assert.Equal("Alice Liddell", (await alice.UpdateProfileAsync(new LorrirexProfileUpdateRequest("  Alice Liddell "))).DisplayName);
        await Assert.ThrowsAsync<HttpRequestException>(() => alice.UpdateProfileAsync(new LorrirexProfileUpdateRequest(" ")).AsTask());
        using var image = new MemoryStream([1, 2, 3]);
        var withAvatar = await alice.UploadAvatarAsync(image, "me.png", "image/png");
        // Bob fetches the avatar by Alice's user id and the version the upload returned, and gets
        // the three uploaded bytes back.
        Assert.Equal([1, 2, 3], await bob.GetUserAvatarAsync(auth.User.Id, withAvatar.AvatarVersion!));
        // Removing the avatar clears AvatarVersion, and asking for the old version afterwards
        // yields null rather than throwing.
        Assert.Null((await alice.RemoveAvatarAsync()).AvatarVersion);
        Assert.Null(await bob.GetUserAvatarAsync(auth.User.Id, withAvatar.AvatarVersion!));
    }

    [Fact]
    public async Task PageThroughTheDirectory()
    {
        await using var server = await StandInServer.StartAsync();
        var (api, _) = await server.RegisterAsync("anna");
        await server.RegisterAsync("anton");
        await server.RegisterAsync("bert");

        // With no filter and a limit of two, the three ids come back as anna, anton, then bert,
        // split over two pages by NextCursor.
        var first = await api.GetDirectoryAsync(null, limit: 2);
        var second = await api.GetDirectoryAsync(null, first.NextCursor, limit: 2);
        Assert.Equal(["anna", "anton"], first.Users.Select(user => user.Id));
        Assert.Equal(["bert"], second.Users.Select(user => user.Id));
        Assert.Null(second.NextCursor);
        // The "an" filter matches anna and anton but not bert.
        Assert.Equal(["anna", "anton"], (await api.GetDirectoryAsync("an")).Users.Select(user => user.Id));
        // A cursor the server never issued is expected to be refused.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetDirectoryAsync(null, "not a cursor").AsTask());
    }

    [Fact]
    public async Task RequestThenAcceptAContact()
    {
        await using var server = await StandInServer.StartAsync();
        var (alice, aliceAuth) = await server.RegisterAsync("alice");
        var (bob, bobAuth) = await server.RegisterAsync("bob");

        // A request reads as Outgoing to the sender and Incoming to the recipient until it is
        // accepted, then as Accepted from both sides, including in Alice's bootstrap.
        Assert.Equal(LorrirexContactState.Outgoing, (await alice.RequestContactAsync("bob")).State);
        Assert.Equal(LorrirexContactState.Incoming, (await bob.ListContactsAsync()).Single().State);
        var accepted = await bob.AcceptContactAsync(aliceAuth.User.Id);
        Assert.Equal(LorrirexContactState.Accepted, accepted.State);
        Assert.Equal(LorrirexContactState.Accepted, (await alice.GetBootstrapAsync()).Contacts.Single(contact => contact.User.Id == bobAuth.User.Id).State);

        // Presence is answered for contacts, and left out for strangers.
        var (_, carolAuth) = await server.RegisterAsync("carol");
        // Last-seen times are written straight into the user store so that both Bob and Carol have
        // one to report.
        await server.State.Users.TouchLastSeenAsync(bobAuth.User.Id, DateTimeOffset.UtcNow);
        await server.State.Users.TouchLastSeenAsync(carolAuth.User.Id, DateTimeOffset.UtcNow);
        var presence = await alice.QueryPresenceAsync([bobAuth.User.Id, carolAuth.User.Id]);
        // Only Bob, the accepted contact, is answered, even though Carol also has a last-seen
        // time. Nobody is online because no socket is connected.
        Assert.Equal([bobAuth.User.Id], presence.LastSeenAt.Keys);
        Assert.Empty(presence.Online);
    }

    [Fact]
    public async Task ABlockKeepsTheBlockedUserOut()
    {
        await using var server = await StandInServer.StartAsync();
        var (alice, aliceAuth) = await server.RegisterAsync("alice");
        var (bob, _) = await server.RegisterAsync("bob");
        // Bob's request is pending before the block, so the next assertion shows that blocking
        // also removes it from his list.
        await bob.RequestContactAsync("alice");

        Assert.Equal(LorrirexContactState.Blocked, (await alice.BlockContactAsync("bob")).State);
        Assert.Empty(await bob.ListContactsAsync());
        // While blocked, Bob can neither request Alice again nor open a direct conversation with
        // her.
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.RequestContactAsync("alice").AsTask());
        var direct = new LorrirexConversationCreateRequest { Kind = ConversationKind.Direct, ParticipantUserIds = [aliceAuth.User.Id] };
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.CreateConversationAsync(direct).AsTask());

        // Removing the blocked contact lifts the block: Alice's list is empty and Bob's new
        // request is accepted as Outgoing.
        await alice.RemoveContactAsync("bob");
        Assert.Empty(await alice.ListContactsAsync());
        Assert.Equal(LorrirexContactState.Outgoing, (await bob.RequestContactAsync("alice")).State);
    }
}
