/*
 * Exercises conversation, contact and file management through alice's signed-in client. Some tests
 * call the chat service directly; others render Home, CreateConversationDialog or UserAvatar with
 * bUnit. Each test signs alice in through the base class and registers the other users it needs on
 * the server. It then acts on Chat or on the rendered markup, checking the result on alice's side
 * and, where it matters, through the other user's own server client. Tests that depend on contact
 * requests first start the server with discovery mode set to Invite.
 */
using Bunit;
using Lorrirex.Client.Components.Pages;
using Lorrirex.Client.Components.Shared;
using Microsoft.AspNetCore.Components.Forms;

namespace Lorrirex.Tests.ClientChat;

/// <summary>Creating and managing conversations and contacts, and files, as alice's client does them.</summary>
[Collection("LORRIREX_DATA_DIR")]
public sealed class ManageTests : SignedInChatTests
{
    /// <summary>
    /// Handed to StartServerAsync with the value "Invite", in the form of a command-line
    /// configuration switch, to start the server in Invite discovery mode.
    /// </summary>
    private const string DiscoveryModeSetting = "--Lorrirex:DiscoveryMode";

    [Fact]
    public async Task DirectGroupAndChannelAreCreatedAndOpened()
    {
        await SignInAsync();
        await Server.RegisterAsync("bob");
        await Server.RegisterAsync("carol");

        // After each create the new conversation is the active one, so direct must be captured
        // before the next create replaces it.
        await Chat.CreateConversationAsync(ConversationKind.Direct, null, null, ["bob"], []);
        var direct = Chat.ActiveConversation!;
        await Chat.CreateConversationAsync(ConversationKind.Group, "Design team", "Pixels", ["bob", "carol"], []);
        // The participant count is 3 because alice, the creator, joins bob and carol.
        Assert.Equal(("Design team", "Pixels", 3), (Chat.ActiveConversation!.Title, Chat.ActiveConversation.Topic, Chat.ActiveConversation.Participants.Count));
        await Chat.CreateConversationAsync(ConversationKind.Channel, "general", null, [], ["carol"]);
        Assert.Equal(ConversationKind.Channel, Chat.ActiveConversation!.Kind);

        // A direct conversation that already exists opens again instead of a second one.
        await Chat.CreateConversationAsync(ConversationKind.Direct, null, null, ["bob"], []);
        // The repeated create reuses the existing direct conversation's id. The count stays at 3:
        // direct, group and channel.
        Assert.Equal(direct.Id, Chat.ActiveConversationId);
        Assert.Equal(3, Chat.Conversations.Count);
    }

    [Fact]
    public async Task ThePeoplePickerSearchesTheDirectory()
    {
        await SignInAsync();
        await Server.RegisterAsync("bob");
        await Server.RegisterAsync("carol");
        var home = Components.Render<Home>();
        // Names in the picker render in upper case, as the BOB and CAROL expectations show.
        var people = () => home.FindAll(".lorrirex-modal .lorrirex-invite-name").Select(name => name.TextContent);

        await home.InvokeAsync(() => home.Find("[title='New direct messages']").Click());
        // With no filter the picker lists both other registered users; alice herself is not among
        // them.
        home.WaitForAssertion(() => Assert.Equal(["BOB", "CAROL"], people()));
        // The filter narrows the list to matching names: "car" leaves only carol.
        await home.InvokeAsync(() => home.Find(".lorrirex-modal .lorrirex-field input").Input("car"));
        home.WaitForAssertion(() => Assert.Equal(["CAROL"], people()));
        await home.InvokeAsync(() => home.Find(".lorrirex-modal .lorrirex-add-btn").Click());

        // Add opens a direct conversation. UntilAsync waits until the active conversation is
        // direct and its peer is carol.
        await UntilAsync(() => Chat.ActiveConversation is { Kind: ConversationKind.Direct } direct && Chat.DirectPeer(direct)?.Endpoint.Id == "carol");
        // The modal has closed once the conversation opened.
        Assert.Empty(home.FindAll(".lorrirex-modal"));
    }

    [Fact]
    public async Task AGroupOrChannelNeedsATitle()
    {
        await SignInAsync();
        var dialog = Components.Render<CreateConversationDialog>(parameters => parameters
            .Add(dialog => dialog.IsOpen, true)
            .Add(dialog => dialog.InitialKind, ConversationKind.Group));
        var create = () => dialog.Find(".lorrirex-modal-foot .lorrirex-btn-accent");

        Assert.True(create().HasAttribute("disabled"));
        // A title of only spaces still keeps Create disabled.
        await dialog.InvokeAsync(() => dialog.Find("input.lorrirex-input").Input("   "));
        Assert.True(create().HasAttribute("disabled"));
        await dialog.InvokeAsync(() => dialog.Find("input.lorrirex-input").Input("Design team"));
        Assert.False(create().HasAttribute("disabled"));
    }

    [Fact]
    public async Task ClearEmptiesTheGroupFormAndItsMemberFilterAndStaysOnTheGroup()
    {
        await SignInAsync();
        await Server.RegisterAsync("bob");
        await Server.RegisterAsync("carol");
        var dialog = Components.Render<CreateConversationDialog>(parameters => parameters
            .Add(dialog => dialog.IsOpen, true)
            .Add(dialog => dialog.InitialKind, ConversationKind.Group)
            .Add(dialog => dialog.CurrentUser, Chat.CurrentUser));
        var people = () => dialog.FindAll(".lorrirex-member-option-name").Select(name => name.TextContent);
        dialog.WaitForAssertion(() => Assert.Equal(["BOB", "CAROL"], people()));
        // "input.lorrirex-input" is the group name field; ".lorrirex-field input" on the next line
        // is the member filter.
        await dialog.InvokeAsync(() => dialog.Find("input.lorrirex-input").Input("Design team"));
        await dialog.InvokeAsync(() => dialog.Find(".lorrirex-field input").Input("car"));
        dialog.WaitForAssertion(() => Assert.Equal(["CAROL"], people()));

        // The ghost button in the footer clears the form.
        await dialog.InvokeAsync(() => dialog.Find(".lorrirex-modal-foot .lorrirex-btn-ghost").Click());

        // After clearing, the filter is empty and both members return. The dialog stays on Group,
        // as the "Group name" label shows.
        dialog.WaitForAssertion(() => Assert.Equal(["BOB", "CAROL"], people()));
        Assert.Contains("Group name", dialog.Markup);
        Assert.Equal("", dialog.Find("input.lorrirex-input").GetAttribute("value"));
    }

    [Fact]
    public async Task InInviteModeThePickerListsContactsAndSendsRequests()
    {
        // The discovery mode is set before any account exists. Alice is registered here and signs
        // in below without registering.
        await StartServerAsync(DiscoveryModeSetting, "Invite");
        var (alice, _) = await Server.RegisterAsync("alice");
        var (bob, _) = await Server.RegisterAsync("bob");
        var (carol, _) = await Server.RegisterAsync("carol");
        // Alice and bob become accepted contacts; carol is a contact of neither.
        await alice.RequestContactAsync("bob");
        await bob.AcceptContactAsync("alice");
        await SignInAsync(register: false);
        var home = Components.Render<Home>();
        var people = () => home.FindAll(".lorrirex-modal .lorrirex-invite-name").Select(name => name.TextContent);

        await home.InvokeAsync(() => home.Find("[title='New direct messages']").Click());
        // In Invite mode the picker lists only accepted contacts, so carol is absent.
        Assert.Equal(["BOB"], people());
        // "@carol" in the footer field, followed by its button, sends carol a contact request
        // instead of opening a conversation.
        await home.InvokeAsync(() => home.Find(".lorrirex-modal-foot input").Input("@carol"));
        await home.InvokeAsync(() => home.Find(".lorrirex-modal-foot button").Click());
        home.WaitForAssertion(() => Assert.Contains("Request sent to CAROL.", home.Markup));
        // The pending request adds carol's row after bob's.
        Assert.Equal(["BOB", "CAROL"], people());

        // Withdrawing the request.
        await home.InvokeAsync(() => home.Find("[title='Withdraw the request']").Click());
        home.WaitForAssertion(() => Assert.DoesNotContain("Waiting for an answer", home.Markup));
        // Withdrawing also removes the request on the server: carol's own contact list is empty.
        Assert.Empty(await carol.ListContactsAsync());
    }

    [Fact]
    public async Task AnAcceptedRequestJoinsTheContactsOfTheOpenPicker()
    {
        await StartServerAsync(DiscoveryModeSetting, "Invite");
        var (bob, _) = await Server.RegisterAsync("bob");
        // Alice has no account yet in this test, so she signs in with registration.
        await SignInAsync();
        var home = Components.Render<Home>();
        await home.InvokeAsync(() => home.Find("[title='New direct messages']").Click());
        await home.InvokeAsync(() => home.Find(".lorrirex-modal-foot input").Input("@bob"));
        await home.InvokeAsync(() => home.Find(".lorrirex-modal-foot button").Click());
        home.WaitForAssertion(() => Assert.Contains("Waiting for an answer", home.Markup));

        // Bob accepts through his own client while alice's picker stays open. The row must update
        // without reopening the modal.
        await bob.AcceptContactAsync("alice");

        home.WaitForAssertion(() => Assert.DoesNotContain("Waiting for an answer", home.Markup));
        Assert.Equal(["BOB"], home.FindAll(".lorrirex-modal .lorrirex-invite-name").Select(name => name.TextContent));
    }

    [Fact]
    public async Task ContactRequestsAreAcceptedOrBlocked()
    {
        await StartServerAsync(DiscoveryModeSetting, "Invite");
        await Server.RegisterAsync("alice");
        var (bob, _) = await Server.RegisterAsync("bob");
        var (carol, _) = await Server.RegisterAsync("carol");
        // Both requests are waiting before alice signs in.
        await bob.RequestContactAsync("alice");
        await carol.RequestContactAsync("alice");
        await SignInAsync(register: false);
        // On alice's side both contacts arrive in the Incoming state.
        Assert.All(Chat.Contacts, contact => Assert.Equal(LorrirexContactState.Incoming, contact.State));

        Assert.True(await Chat.AcceptContactAsync("bob"));
        Assert.True(await Chat.BlockContactAsync("carol"));

        Assert.Equal(LorrirexContactState.Accepted, Chat.Contacts.Single(contact => contact.User.Id == "bob").State);
        Assert.Equal(LorrirexContactState.Blocked, Chat.Contacts.Single(contact => contact.User.Id == "carol").State);
        // Bob's own contact list shows the acceptance.
        Assert.Equal(LorrirexContactState.Accepted, Assert.Single(await bob.ListContactsAsync()).State);
        // Once blocked, carol's new request is refused with an HttpRequestException;
        // ThrowsAnyAsync also accepts derived types. AsTask turns the returned ValueTask into a
        // Task.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => carol.RequestContactAsync("alice").AsTask());
    }

    [Fact]
    public async Task PeopleAreInvitedFromTheListOrByUserName()
    {
        await SignInAsync();
        await Server.RegisterAsync("bob");
        await Server.RegisterAsync("carol");
        await Chat.CreateConversationAsync(ConversationKind.Group, "Team B", null, [], []);
        // Team A is created last, so it is the active conversation the details pane invites into.
        await Chat.CreateConversationAsync(ConversationKind.Group, "Team A", null, [], []);
        var home = Components.Render<Home>();
        var people = () => home.FindAll(".lorrirex-modal .lorrirex-invite-row");

        // The button in the details section label opens the invite dialog for the active
        // conversation.
        await home.InvokeAsync(() => home.Find(".lorrirex-details .lorrirex-section-label button").Click());
        // Two rows, bob and carol, because alice is already a member.
        home.WaitForAssertion(() => Assert.Equal(2, people().Count));
        await home.InvokeAsync(() => people().Single(row => row.TextContent.Contains("CAROL")).QuerySelector(".lorrirex-add-btn")!.Click());
        await home.InvokeAsync(() => home.Find(".lorrirex-modal-foot input").Input("bob"));
        await home.InvokeAsync(() => home.Find(".lorrirex-modal-foot button").Click());
        // Participants are listed in the order they joined: the creator, then carol from the list,
        // then bob by name.
        await UntilAsync(() => Chat.ActiveConversation!.Participants.Select(participant => participant.Endpoint.Id).SequenceEqual(["alice", "carol", "bob"]));

        // Opened for another conversation, the dialog offers carol again.
        await home.InvokeAsync(() => home.Find(".lorrirex-modal [aria-label=Close]").Click());
        // After closing the dialog, Team B is opened from the conversation list.
        await home.InvokeAsync(() => home.FindAll(".lorrirex-conv").Single(row => row.TextContent.Contains("Team B")).Click());
        await home.InvokeAsync(() => home.Find(".lorrirex-details .lorrirex-section-label button").Click());
        // Carol was added only to Team A, so she still has an Add button here.
        home.WaitForAssertion(() => Assert.NotNull(people().Single(row => row.TextContent.Contains("CAROL")).QuerySelector(".lorrirex-add-btn")));
    }

    [Fact]
    public async Task AParticipantIsRemoved()
    {
        await SignInAsync();
        await Server.RegisterAsync("bob");
        await Server.RegisterAsync("carol");
        await Chat.CreateConversationAsync(ConversationKind.Group, "team", null, ["bob", "carol"], []);

        // Returns true when the server accepts the removal.
        Assert.True(await Chat.RemoveParticipantAsync(Chat.ActiveConversationId!, "bob"));

        // The change is polled through UntilAsync rather than read at once. Carol stays active.
        await UntilAsync(() => !Chat.ActiveConversation!.HasActiveParticipant(new EndpointAddress("bob")));
        Assert.True(Chat.ActiveConversation!.HasActiveParticipant(new EndpointAddress("carol")));
    }

    [Fact]
    public async Task AParticipantsRoleIsChanged()
    {
        await SignInAsync();
        await Server.RegisterAsync("bob");
        await Chat.CreateConversationAsync(ConversationKind.Group, "team", null, ["bob"], []);

        Assert.True(await Chat.UpdateParticipantRoleAsync(Chat.ActiveConversationId!, "bob", ConversationRole.Admin));

        // The new role is polled until alice's copy of the conversation shows it.
        await UntilAsync(() => Chat.ActiveConversation!.FindParticipant(new EndpointAddress("bob"))!.Role == ConversationRole.Admin);
    }

    [Fact]
    public async Task LeavingDropsTheConversation()
    {
        await StartServerAsync();
        await Server.RegisterAsync("alice");
        var (bob, _) = await Server.RegisterAsync("bob");
        // Bob creates both conversations, so alice is only a member and leaves instead of
        // deleting.
        await bob.CreateConversationAsync(new LorrirexConversationCreateRequest { Kind = ConversationKind.Group, Title = "team", ParticipantUserIds = ["alice"] });
        await bob.CreateConversationAsync(new LorrirexConversationCreateRequest { Kind = ConversationKind.Channel, Title = "general", ParticipantUserIds = ["alice"] });
        // Alice's account already exists from RegisterAsync, so she signs in without registering.
        await SignInAsync(register: false);
        var team = Chat.Conversations.Single(conversation => conversation.Title == "team");

        Assert.True(await Chat.LeaveConversationAsync(team.Id));

        // Only general remains in alice's list after leaving.
        Assert.Equal("general", Assert.Single(Chat.Conversations).Title);
        // On bob's side the conversation still exists, but alice is no longer an active
        // participant in it.
        Assert.False((await bob.GetBootstrapAsync()).Conversations.Single(conversation => conversation.Id == team.Id).HasActiveParticipant(new EndpointAddress("alice")));
    }

    [Fact]
    public async Task DeletingDropsTheConversationForEveryone()
    {
        await SignInAsync();
        var (bob, _) = await Server.RegisterAsync("bob");
        await Chat.CreateConversationAsync(ConversationKind.Group, "team", null, ["bob"], []);
        // The channel is created last, so it is the active conversation when
        // DeleteConversationAsync runs.
        await Chat.CreateConversationAsync(ConversationKind.Channel, "general", null, ["bob"], []);

        Assert.True(await Chat.DeleteConversationAsync(Chat.ActiveConversationId!));

        await UntilAsync(() => Chat.Conversations.Select(conversation => conversation.Title).SequenceEqual(["team"]));
        // Bob's bootstrap also lists only team, so the delete reached the other member.
        Assert.Equal("team", Assert.Single((await bob.GetBootstrapAsync()).Conversations).Title);
    }

    [Fact]
    public async Task FilesAreAttachedListedPreviewedAndOpened()
    {
        var home = await OpenDirectConversationAsync();
        // These bytes are uploaded as dot.png and later compared, re-encoded, with the preview's
        // data URL.
        byte[] image = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

        // The text file is uploaded first, so it is ActiveMessages[0] below.
        home.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("meeting notes", "notes.txt", contentType: "text/plain"));
        home.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(image, "dot.png", contentType: "image/png"));

        // The details pane lists the files in upload order.
        home.WaitForAssertion(() => Assert.Equal(["notes.txt", "dot.png"], home.FindAll(".lorrirex-details-file-name").Select(name => name.TextContent)));
        home.WaitForAssertion(() => Assert.Equal("data:image/png;base64," + Convert.ToBase64String(image), home.Find("img.lorrirex-msg-image").GetAttribute("src")));
        // Find takes the first matching element, which is notes.txt.
        await home.InvokeAsync(() => home.Find(".lorrirex-details-file").Click());
        var opened = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "attachments", Chat.ActiveMessages[0].Attachment!.FileId, "notes.txt");
        // The file is there before its bytes are all written.
        await UntilAsync(() => File.Exists(opened) && new FileInfo(opened).Length == "meeting notes".Length);
        // The content read back matches the uploaded text.
        Assert.Equal("meeting notes", File.ReadAllText(opened));
    }

    [Fact]
    public async Task AFileOverTwentyFiveMegabytesIsRefused()
    {
        var home = await OpenDirectConversationAsync();

        // 26 × 1024 × 1024 = 27,262,976 bytes, one megabyte over the limit. The refusal reports
        // the size as 26 MB.
        home.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[26 * 1024 * 1024], "big.bin"));

        home.WaitForAssertion(() => Assert.Contains("big.bin is too large (26 MB). The limit is 25 MB.", home.Markup));
        // A refused file sends no message.
        Assert.Empty(Chat.ActiveMessages);
    }

    [Fact]
    public async Task AnotherUsersAvatarIsFetchedAndShown()
    {
        await StartServerAsync();
        var (bob, _) = await Server.RegisterAsync("bob");
        byte[] picture = [1, 2, 3, 4];
        // Bob uploads his avatar before alice signs in.
        await bob.UploadAvatarAsync(new MemoryStream(picture), "bob.png", "image/png");
        await SignInAsync();
        await Chat.CreateConversationAsync(ConversationKind.Direct, null, null, ["bob"], []);

        var avatar = Components.Render<UserAvatar>(parameters => parameters.Add(avatar => avatar.UserId, "bob").Add(avatar => avatar.Name, "BOB"));

        // "AQIDBA==" is the base64 of bytes 1, 2, 3 and 4, so the shown image carries bob's
        // uploaded bytes unchanged.
        avatar.WaitForAssertion(() => Assert.Equal("data:image/jpeg;base64,AQIDBA==", avatar.Find("img").GetAttribute("src")));
    }

    /// <summary>Alice's home page, with a direct conversation with bob open.</summary>
    private async Task<IRenderedComponent<Home>> OpenDirectConversationAsync()
    {
        await SignInAsync();
        await Server.RegisterAsync("bob");
        // The direct conversation becomes the active one that Home renders.
        await Chat.CreateConversationAsync(ConversationKind.Direct, null, null, ["bob"], []);
        return Components.Render<Home>();
    }
}
