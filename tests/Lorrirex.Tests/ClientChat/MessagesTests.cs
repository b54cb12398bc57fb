/*
 * Tests the message features of the chat service between alice and bob in one group, Team, using
 * two LorrirexChatService instances against a StandInServer. Alice connects through ServerLink, a
 * loopback TCP relay the tests can cut and restore; bob connects straight to the server. Most
 * tests send through SendAsync, which waits until the receiver has the last message. They then
 * check the view models on either side with Until, since updates arrive over the socket in their
 * own time. Some tests render Home with bUnit through RenderContext to check the composer,
 * mentions, the new-message pill and the error banner.
 */
using System.Net;
using System.Net.Sockets;
using Bunit;
using Lorrirex.Client.Components.Pages;
using Lorrirex.Client.Components.Shared;
using Lorrirex.Client.Services;
using Lorrirex.Tests.Client;
using Lorrirex.Tests.Server;
using Microsoft.Extensions.DependencyInjection;

namespace Lorrirex.Tests.ClientChat;

/// <summary>
/// The message jobs of the chat, between two users (alice and bob) in one group, each through a
/// LorrirexChatService built as the client host builds it, against the server stand-in. Alice
/// reaches the server through a link the tests can cut.
/// </summary>
[Collection("LORRIREX_DATA_DIR")]
public sealed class MessagesTests : IAsyncLifetime
{
    private readonly ClientDataDirectory _dataDirectory = new();
    private StandInServer _server = null!;
    private ServerLink _aliceLink = null!;
    private LorrirexChatService _alice = null!;
    private LorrirexChatService _bob = null!;
    /// <summary>
    /// Id of Team, the group alice creates in setup; every test works in it.
    /// </summary>
    private string _team = null!;

    public async Task InitializeAsync()
    {
        _server = await StandInServer.StartAsync();
        var serverUri = _server.NewClient().BaseAddress!;
        // Alice's login URL below points at the relay's port, which forwards to the server's port.
        _aliceLink = new ServerLink(serverUri.Port);
        _alice = ClientDataDirectory.NewChatService();
        _bob = ClientDataDirectory.NewChatService();
        Assert.True(await _alice.LoginAsync($"http://127.0.0.1:{_aliceLink.Port}/", "alice", StandInServer.Password, register: true, "Alice"));
        Assert.True(await _bob.LoginAsync(serverUri.AbsoluteUri, "bob", StandInServer.Password, register: true, "Bob"));
        await _alice.CreateConversationAsync(ConversationKind.Group, "Team", null, ["bob"], []);
        _team = _alice.ActiveConversationId!;
        // Setup finishes only once bob lists Team and both clients report a server connection.
        await Until(() => _bob.Conversations.Any(conversation => conversation.Id == _team) && _alice.IsServerConnected && _bob.IsServerConnected);
    }

    public async Task DisposeAsync()
    {
        // The chat services are disposed before the relay and server they talk through.
        await _alice.DisposeAsync();
        await _bob.DisposeAsync();
        _aliceLink.Dispose();
        await _server.DisposeAsync();
        _dataDirectory.Dispose();
    }


    /// <summary>Waits for what the socket delivers: polls the condition until it holds or 15 s pass.</summary>
    private static async Task Until(Func<bool> condition)
    {
        // Gives up after 15,000 ms of accumulated delays, which is 300 sleeps of 50 ms.
        for (var waited = 0; !condition() && waited < 15_000; waited += 50)
        {
            await Task.Delay(50);
        }

        // The condition is read once more after the loop, so the test fails only if it still does
        // not hold.
        Assert.True(condition());
    }

    /// <summary>
    /// Single throws unless exactly one active message has this content, so the tests use distinct
    /// texts.
    /// </summary>
    private static ChatMessageViewModel Message(LorrirexChatService chat, string text) =>
        chat.ActiveMessages.Single(message => message.Content == text);

    private static bool Has(LorrirexChatService chat, string text) => chat.ActiveMessages.Any(message => message.Content == text);

    /// <summary>Sends the texts in the active conversation and waits until the other user has them.</summary>
    private static async Task SendAsync(LorrirexChatService from, LorrirexChatService to, params string[] texts)
    {
        foreach (var text in texts)
        {
            await from.SendMessageAsync(text);
        }

        // Only the last text is awaited. Its id comes from the sender's own copy, and the receiver
        // is polled until it has that id. With no texts, texts[^1] throws.
        await Until(() => to.FindMessage(Message(from, texts[^1]).MessageId) is not null);
    }

    private BunitContext RenderContext(LorrirexChatService chat)
    {
        var context = new BunitContext();
        // Loose mode makes JS calls that have no setup return default values instead of throwing.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // Home resolves this chat service from the container, so it renders that user's view.
        context.Services.AddSingleton(chat);
        context.Services.AddScoped<CallInterop>();
        return context;
    }

    [Fact]
    public async Task TheListCountsUnreadMessagesAndShowsWhoIsOnline()
    {
        // Bob's new direct conversation becomes his active one, so Team messages count as unread
        // for him.
        await _bob.CreateConversationAsync(ConversationKind.Direct, null, null, ["alice"], []);
        // Alice's sends go to Team.
        _alice.SelectConversation(_team);

        await SendAsync(_alice, _bob, "one", "two");

        // Both messages count as unread: 2.
        Assert.Equal(2, _bob.UnreadCounts[_team]);
        Assert.Contains("alice", _bob.OnlineUserIds);
        await _alice.LogoutAsync();
        // After alice logs out, bob's online set drops her.
        await Until(() => !_bob.OnlineUserIds.Contains("alice"));
    }

    [Fact]
    public async Task OpeningAConversationMarksItReadShowsTheNewestPageAndScrollingUpPagesOlder()
    {
        // Bob is offline while alice sends, so his fresh login below must load the history from
        // the server.
        await _bob.LogoutAsync();
        for (var i = 1; i <= 60; i++)
        {
            await _alice.SendMessageAsync("m" + i);
        }

        // Waits until the last message has a server Sequence.
        await Until(() => Message(_alice, "m60").Sequence is not null);
        await using var bob = ClientDataDirectory.NewChatService();
        await bob.LoginAsync(_server.NewClient().BaseAddress!.AbsoluteUri, "bob", StandInServer.Password, register: false, null);

        bob.SelectConversation(_team);
        // The newest page is 50 messages, so of 60 it holds m11 to m60.
        await Until(() => bob.ActiveMessages.Count == 50);
        Assert.Equal("m11", bob.ActiveMessages[0].Content);
        // Opening the conversation sets its unread count to 0.
        Assert.Equal(0, bob.UnreadCounts[_team]);
        await bob.LoadOlderAsync();
        // The next page brings the 10 older messages, m1 to m10, for 60 in all.
        Assert.Equal("m1", bob.ActiveMessages[0].Content);
        Assert.Equal(60, bob.ActiveMessages.Count);
        await bob.LoadOlderAsync();
        // With nothing older left, this load marks the history exhausted.
        Assert.True(bob.IsHistoryExhausted);
    }

    [Fact]
    public async Task ATextReachesTheOtherMember()
    {
        _bob.SelectConversation(_team);

        await SendAsync(_alice, _bob, "hello", "again");

        Assert.Equal(["hello", "again"], _bob.ActiveMessages.Select(message => message.Content));
        // The display name given at registration is shown, not the user name.
        Assert.Equal("Alice", Message(_bob, "again").AuthorName);
        Assert.False(Message(_bob, "again").IsMine);
    }

    [Fact]
    public async Task ATextSentWhileTheServerIsDownWaitsQueuedAndGoesOutWhenItReturns()
    {
        _bob.SelectConversation(_team);
        // Cut drops alice's open connections and closes any new ones at once.
        _aliceLink.Cut();
        await Until(() => !_alice.IsServerConnected);

        await _alice.SendMessageAsync("while down");
        await _alice.SendMessageAsync("still down");

        // Each message sent while disconnected stays Queued locally.
        Assert.All(_alice.ActiveMessages, message => Assert.Equal(DeliveryStatus.Queued, message.Status));
        Assert.Empty(_bob.ActiveMessages);
        // Restore only lets new connections through. Alice's client must reconnect and send its
        // queue by itself.
        _aliceLink.Restore();
        await Until(() => Has(_bob, "while down") && Has(_bob, "still down"));
    }

    [Fact]
    public async Task AReplyCarriesTheMessageItAnswers()
    {
        _bob.SelectConversation(_team);
        await SendAsync(_alice, _bob, "question", "other");

        // The reply target is bob's copy of "question".
        _bob.SetReplyTarget(Message(_bob, "question"));
        await SendAsync(_bob, _alice, "answer");

        // Sending clears the reply target.
        Assert.Null(_bob.ReplyTarget);
        Assert.Equal(Message(_alice, "question").MessageId, Message(_alice, "answer").ReplyToMessageId);
        // The preview carries the answered text.
        Assert.Equal("question", Message(_alice, "answer").ReplyToPreview);
    }

    [Fact]
    public async Task TypingAtMentionSuggestsTheMembersAndPickingOneWritesTheirName()
    {
        await _server.RegisterAsync("anna");
        await _server.RegisterAsync("carol");
        await _alice.InviteParticipantAsync(_team, "anna", null);
        await _alice.InviteParticipantAsync(_team, "carol", null);
        _bob.SelectConversation(_team);
        // Bob's user list must hold anna and carol before the mention list can offer them.
        await Until(() => _bob.Users.Count(user => user.Id is "anna" or "carol") == 2);
        await using var context = RenderContext(_bob);
        var home = context.Render<Home>();

        // Socket notices re-render Home too, so each step finds and acts in one renderer call and
        // waits for what it looks for.
        await home.InvokeAsync(() => home.Find(".lorrirex-composer textarea").Input("hi @"));
        // ToUpperInvariant makes the check independent of how names are cased. Bob, the user
        // typing, is not offered.
        home.WaitForAssertion(() => Assert.Equal(["ALICE", "ANNA", "CAROL"], home.FindAll(".lorrirex-mention-name").Select(option => option.TextContent.ToUpperInvariant())));
        await home.InvokeAsync(() => home.Find(".lorrirex-composer textarea").Input("hi @a"));
        // "@a" leaves alice and anna, the two names starting with a.
        home.WaitForAssertion(() => Assert.Equal(2, home.FindAll(".lorrirex-mention-option").Count));
        var input = home.FindComponent<MessageInput>();
        // ArrowDown moves from the first option, alice, to anna, and Enter picks her.
        await input.InvokeAsync(() => input.Instance.OnMentionKey("ArrowDown"));
        await input.InvokeAsync(() => input.Instance.OnMentionKey("Enter"));

        // The chosen name replaces the typed fragment, followed by a space.
        home.WaitForAssertion(() => Assert.Equal("hi @anna ", home.Find(".lorrirex-composer textarea").GetAttribute("value")));
        Assert.Empty(home.FindAll(".lorrirex-mention-option"));
    }

    [Fact]
    public async Task TypingShowsTheTyperToTheOtherMemberForAWhile()
    {
        _alice.SelectConversation(_team);
        _bob.SelectConversation(_team);

        await _alice.SendTypingAsync();

        await Until(() => _bob.TypingUserNames.SequenceEqual(["Alice"]));
        // The user who types does not see herself listed.
        Assert.Empty(_alice.TypingUserNames);
        // The indicator expires on its own, within Until's 15 s bound.
        await Until(() => _bob.TypingUserNames.Count == 0);
    }

    [Fact]
    public async Task OwnMessagesCanBeEditedAndDeletedForEveryone()
    {
        _bob.SelectConversation(_team);
        await SendAsync(_alice, _bob, "first", "second", "third");
        var first = Message(_alice, "first").MessageId;
        var second = Message(_alice, "second").MessageId;
        // All three messages are alice's; third is bob's view model of hers, kept for the checks
        // at the end.
        var third = Message(_bob, "third");

        await _alice.EditMessageAsync(first, "first, edited");
        await _alice.DeleteMessageAsync(second);
        // Bob tries to edit and delete a message he did not write.
        await _bob.EditMessageAsync(third.MessageId, "not bob's");
        await _bob.DeleteMessageAsync(third.MessageId);

        // Polls until alice's edit and deletion reach bob.
        await Until(() => _bob.FindMessage(first).Content == "first, edited" && _bob.FindMessage(second).IsDeleted);
        Assert.NotNull(_bob.FindMessage(first).EditedAt);
        // Bob's attempts leave alice's message as it was.
        Assert.Equal("third", third.Content);
        Assert.False(third.IsDeleted);
    }

    [Fact]
    public async Task ReactionsToggleAndCountEachUser()
    {
        _bob.SelectConversation(_team);
        await SendAsync(_alice, _bob, "react to me");
        var id = Message(_alice, "react to me").MessageId;

        await _alice.ToggleReactionAsync(id, "👍");
        await _alice.ToggleReactionAsync(id, "❤️");
        await _bob.ToggleReactionAsync(id, "👍");
        // 👍 comes from alice and bob, and ❤️ from alice, so bob sees two emoji keys.
        await Until(() => _alice.FindMessage(id).Reactions.GetValueOrDefault("👍")?.Count == 2 && _bob.FindMessage(id).Reactions.Count == 2);
        // Toggling the same reaction again removes alice's 👍.
        await _alice.ToggleReactionAsync(id, "👍");

        // Reactions map each emoji to the ids of the users who gave it.
        await Until(() => _bob.FindMessage(id).Reactions["👍"].SequenceEqual(["bob"]));
        Assert.Equal(["alice"], _bob.FindMessage(id).Reactions["❤️"]);
    }

    [Fact]
    public async Task PinsAreSharedAndUnpinned()
    {
        _bob.SelectConversation(_team);
        await SendAsync(_alice, _bob, "pin one", "pin two");
        var one = Message(_alice, "pin one").MessageId;
        var two = Message(_alice, "pin two").MessageId;

        Assert.True(await _alice.SetPinnedAsync(_team, one, true));
        // Either member may pin, and pins from both appear on both sides.
        Assert.True(await _bob.SetPinnedAsync(_team, two, true));
        await Until(() => ConversationPins.Read(_alice.ActiveConversation!).Count == 2);
        // Bob can unpin a message that alice pinned.
        Assert.True(await _bob.SetPinnedAsync(_team, one, false));

        await Until(() => ConversationPins.Read(_alice.ActiveConversation!).SequenceEqual([two]));
    }

    [Fact]
    public async Task OwnMessagesReadAsReadOnceTheOtherMemberOpensTheConversation()
    {
        // Bob's direct conversation becomes his active one, so Team is not open on his side yet.
        await _bob.CreateConversationAsync(ConversationKind.Direct, null, null, ["alice"], []);
        _alice.SelectConversation(_team);
        await SendAsync(_alice, _bob, "seen?", "and this?");
        // DisplayStatus derives the shown status from the message and alice's read watermark for
        // the conversation.
        var status = () => LorrirexChatService.DisplayStatus(Message(_alice, "and this?"), _alice.ReadWatermark(_alice.ActiveConversation));
        // Delivered means bob has the message but has not opened Team.
        await Until(() => status() == DeliveryStatus.Delivered);

        // Opening Team on bob's side moves the watermark, so alice's message reads as Read.
        _bob.SelectConversation(_team);

        await Until(() => status() == DeliveryStatus.Read);
    }

    [Fact]
    public async Task SearchFindsMessagesHereAndEverywhereAndJumpsToAHit()
    {
        await _bob.CreateConversationAsync(ConversationKind.Direct, null, null, ["alice"], []);
        var direct = _bob.ActiveConversationId!;
        await SendAsync(_bob, _alice, "apples in private");
        _bob.SelectConversation(_team);
        for (var i = 1; i <= 60; i++)
        {
            // Only the first of the 60 Team messages contains apples.
            await _bob.SendMessageAsync(i == 1 ? "apples in the team" : "filler " + i);
        }

        await Until(() => _bob.ActiveMessages[^1].Sequence is not null);
        _bob.SelectConversation(direct);
        // Reopening Team loads only the newest 50 messages, 11 to 60, so "apples in the team" is
        // not among the loaded messages.
        _bob.SelectConversation(_team);
        await Until(() => _bob.ActiveMessages.Count == 50);

        // The search scoped to Team still finds it.
        Assert.Equal(["apples in the team"], (await _bob.SearchMessagesAsync("apples", _team)).Select(hit => hit.Text));
        // Without a conversation the search covers both, and the case differs from the stored
        // text: 2 hits.
        var hits = await _bob.SearchMessagesAsync("APPLES");
        Assert.Equal(2, hits.Count);
        var hit = hits.Single(hit => hit.ConversationId == _team);
        // Jumping brings the hit into the loaded messages.
        await _bob.JumpToMessageAsync(hit.ConversationId, hit.MessageId, hit.Sequence);

        Assert.NotNull(_bob.FindMessage(hit.MessageId));
        // ConsumePendingScrollTarget hands back the id of the message the view should scroll to.
        Assert.Equal(hit.MessageId, _bob.ConsumePendingScrollTarget());
    }

    [Fact]
    public async Task ANewMessageBelowTheViewShowsThePillThatScrollsDown()
    {
        _bob.SelectConversation(_team);
        await SendAsync(_alice, _bob, "first");
        await using var context = RenderContext(_bob);
        // Each lorrirexUi.stickToBottom call returns the same bool as its second argument.
        var stickToBottom = context.JSInterop.Setup<bool>("lorrirexUi.stickToBottom", call => call.Arguments[1] is false);
        stickToBottom.SetResult(false);
        context.JSInterop.Setup<bool>("lorrirexUi.stickToBottom", call => call.Arguments[1] is true).SetResult(true);
        var home = context.Render<Home>();
        // No pill is shown before a new message arrives.
        Assert.Empty(home.FindAll(".lorrirex-new-pill"));

        await SendAsync(_alice, _bob, "below the view");
        // The wait is extended to 15 s, matching Until.
        home.WaitForAssertion(() => home.Find(".lorrirex-new-pill"), TimeSpan.FromSeconds(15));
        await home.InvokeAsync(() => home.Find(".lorrirex-new-pill").Click());

        // Receipts arriving over the socket re-render the list too, so the pill is awaited, not read once.
        home.WaitForAssertion(() => Assert.Empty(home.FindAll(".lorrirex-new-pill")));
        await SendAsync(_alice, _bob, "once more");
        home.WaitForAssertion(() => home.Find(".lorrirex-new-pill"), TimeSpan.FromSeconds(15));
        var list = home.FindComponent<ChatMessageList>();
        // Reaching the bottom clears the pill without a click.
        await list.InvokeAsync(list.Instance.OnReachedBottom);
        home.WaitForAssertion(() => Assert.Empty(home.FindAll(".lorrirex-new-pill")));
    }

    [Fact]
    public async Task AnErrorShowsInTheBannerUntilDismissed()
    {
        _bob.SelectConversation(_team);
        await using var context = RenderContext(_bob);
        var home = context.Render<Home>();

        // Pinning an unknown message fails and sets the error that the banner shows.
        Assert.False(await _bob.SetPinnedAsync(_team, "no-such-message", true));

        home.WaitForAssertion(() => Assert.StartsWith("Could not pin the message.", home.Find(".lorrirex-error-block").TextContent));
        home.Find(".lorrirex-error-dismiss").Click();
        // Dismissing clears both the banner and ErrorMessage.
        Assert.Empty(home.FindAll(".lorrirex-error-block"));
        Assert.Null(_bob.ErrorMessage);
    }

    [Fact]
    public async Task AnEmptyMessageIsNotSent()
    {
        _alice.SelectConversation(_team);
        await using var context = RenderContext(_alice);
        var home = context.Render<Home>();

        home.Find(".lorrirex-composer textarea").Input("   ");
        // A draft of only spaces shows no send button.
        Assert.Empty(home.FindAll("button.lorrirex-send"));
        // Submitting from the keyboard sends nothing either.
        await home.FindComponent<MessageInput>().InvokeAsync(home.FindComponent<MessageInput>().Instance.SubmitFromKeyboard);
        // Calling the service directly with spaces and a newline is also ignored, and no error is
        // set.
        await _alice.SendMessageAsync(" \n ");

        Assert.Empty(_alice.ActiveMessages);
        Assert.Null(_alice.ErrorMessage);
    }

    /// <summary>
    /// The line between a client and the server: a loopback TCP relay that can be cut (open
    /// connections dropped, new ones closed at once, as when the server is down) and restored.
    /// </summary>
    private sealed class ServerLink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Port reads it back after Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly int _serverPort;
        /// <summary>
        /// Holds both sides of each relayed pair. It is locked because Cut runs on the test's
        /// thread while AcceptAsync adds to it.
        /// </summary>
        private readonly List<TcpClient> _open = [];
        /// <summary>
        /// Written by the test and read in the accept loop.
        /// </summary>
        private volatile bool _cut;

        public ServerLink(int serverPort)
        {
            _serverPort = serverPort;
            _listener.Start();
            // The accept loop runs in the background and is not awaited.
            _ = AcceptAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Cut()
        {
            // The flag is set before connections are dropped, so clients accepted from now on are
            // closed at once.
            _cut = true;
            lock (_open)
            {
                _open.ForEach(connection => connection.Dispose());
                _open.Clear();
            }
        }

        public void Restore() => _cut = false;

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
                {
                    // Stopping the listener ends the pending accept with one of these exceptions,
                    // which ends the loop.
                    return;
                }

                if (_cut)
                {
                    // While cut, an accepted client is closed at once, as if the server were down.
                    client.Dispose();
                    continue;
                }

                var server = new TcpClient();
                // Each accepted client gets its own connection to the server's port.
                await server.ConnectAsync(IPAddress.Loopback, _serverPort);
                lock (_open)
                {
                    _open.Add(client);
                    _open.Add(server);
                }

                // One pipe for each direction.
                _ = PipeAsync(client, server);
                _ = PipeAsync(server, client);
            }
        }

        private static async Task PipeAsync(TcpClient from, TcpClient to)
        {
            try
            {
                // Copies until the source closes or fails.
                await from.GetStream().CopyToAsync(to.GetStream());
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
            {
            }

            // Disposing both ends makes a close on one side close the other.
            from.Dispose();
            to.Dispose();
        }

        public void Dispose()
        {
            // Stopping the listener ends AcceptAsync; Cut then drops the connections still open.
            _listener.Stop();
            Cut();
        }
    }
}
