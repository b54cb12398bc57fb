/*
 * Drives calls between two signed-in chat services, alice and bob, who share one direct
 * conversation on a StandInServer. InitializeAsync registers both users and has alice create the
 * conversation. It then waits until both are connected and bob lists the conversation. Each call
 * test starts a call from alice and waits on bob's ActiveCall state before taking its next step.
 * The last test instead drives CallInterop against bUnit's JS interop to check the order in which
 * signals reach the module.
 */
using Bunit;
using Lorrirex.Client.Services;
using Lorrirex.Tests.Client;
using Lorrirex.Tests.Server;

namespace Lorrirex.Tests.ClientCalls;

/// <summary>
/// Calls between two LorrirexChatService instances, built as the client host builds them, over the
/// server stand-in: the ring, the answer, the end on both sides and the call-event line in the chat.
/// </summary>
[Collection("LORRIREX_DATA_DIR")]
public sealed class CallTests : IAsyncLifetime
{
    /// <summary>
    /// Disposed last in DisposeAsync, after both chat services and the server.
    /// </summary>
    private readonly ClientDataDirectory _dataDirectory = new();
    private StandInServer _server = null!;
    private LorrirexChatService _alice = null!;
    private LorrirexChatService _bob = null!;

    public async Task InitializeAsync()
    {
        _server = await StandInServer.StartAsync();
        // Both users log in to this address directly.
        var serverUrl = _server.NewClient().BaseAddress!.AbsoluteUri;
        _bob = ClientDataDirectory.NewChatService();
        await _bob.LoginAsync(serverUrl, "bob", StandInServer.Password, register: true, "Bob");
        _alice = ClientDataDirectory.NewChatService();
        await _alice.LoginAsync(serverUrl, "alice", StandInServer.Password, register: true, "Alice");
        await _alice.CreateConversationAsync(ConversationKind.Direct, null, null, ["bob"], []);
        var conversationId = _alice.ActiveConversationId!;
        await WaitUntilAsync(() => _alice.IsConnected && _bob.IsConnected && _bob.Conversations.Any(conversation => conversation.Id == conversationId));
        // HasCallLine reads ActiveMessages, so bob must have the conversation selected to see its
        // call lines. Alice's active conversation is already the one she created.
        _bob.SelectConversation(conversationId);
    }

    public async Task DisposeAsync()
    {
        await _alice.DisposeAsync();
        await _bob.DisposeAsync();
        await _server.DisposeAsync();
        _dataDirectory.Dispose();
    }


    [Fact]
    public async Task AnAnsweredCallRingsIsAcceptedAndEndsOnBothWithACallLine()
    {
        CallNotice? ring = null;
        // The handler keeps the last notice raised. If IncomingCall never fires, ring stays null
        // and the Assert.Equal below fails.
        _bob.IncomingCall += notice => ring = notice;

        await _alice.StartCallAsync(video: true);
        // The ring is checked only after bob's session reaches Ringing, since it cannot be
        // accepted before that.
        await WaitUntilAsync(() => _bob.ActiveCall is { State: CallSessionState.Ringing });
        Assert.Equal(new CallNotice(_alice.ActiveConversationId!, "Alice", true), ring);

        await _bob.Calls!.AcceptCallAsync(_bob.ActiveCall!.Id);
        await WaitUntilAsync(() => _alice.ActiveCall is { State: CallSessionState.Active });
        // Alice ends the call after it was answered, so both sides record an ended call rather
        // than a missed or declined one.
        await _alice.Calls!.EndCallAsync(_alice.ActiveCall!.Id);

        // Only the prefix is compared; the text after "Call ended · " is not checked.
        await WaitUntilAsync(() => _bob.ActiveCall is null && HasCallLine(_bob, "Call ended · ") && HasCallLine(_alice, "Call ended · "));
        Assert.Null(_alice.ActiveCall);
    }

    [Fact]
    public async Task ACallHungUpBeforeTheAnswerIsMissedOnBoth()
    {
        await _alice.StartCallAsync(video: false);
        await WaitUntilAsync(() => _bob.ActiveCall is { State: CallSessionState.Ringing });

        // Ending the call while bob's session is still Ringing makes it a missed call on both
        // sides.
        await _alice.Calls!.EndCallAsync(_alice.ActiveCall!.Id);

        await WaitUntilAsync(() => _bob.ActiveCall is null && HasCallLine(_bob, "Missed call") && HasCallLine(_alice, "Missed call"));
    }

    [Fact]
    public async Task ARejectedCallIsDeclinedOnBoth()
    {
        await _alice.StartCallAsync(video: false);
        await WaitUntilAsync(() => _bob.ActiveCall is { State: CallSessionState.Ringing });

        await _bob.Calls!.RejectCallAsync(_bob.ActiveCall!.Id);

        await WaitUntilAsync(() => _alice.ActiveCall is null && HasCallLine(_alice, "Declined call") && HasCallLine(_bob, "Declined call"));
        Assert.Null(_bob.ActiveCall);
    }

    [Fact]
    public async Task SignalsQueuedBeforeTheCallModuleIsReadyReachItInArrivalOrder()
    {
        await using var browser = new BunitContext();
        var module = browser.JSInterop.SetupModule("/js/lorrirex-interop.js");
        // createClient completes at once, so initialization itself does not wait.
        module.SetupVoid("createClient", _ => true).SetVoidResult();
        // handleSignal has no result yet, so each of its calls stays pending until SetVoidResult.
        // This keeps the hand-over of queued signals open while the third signal arrives.
        var handled = module.SetupVoid("handleSignal", _ => true);
        var interop = new CallInterop(browser.JSInterop.JSRuntime);
        // Every envelope shares the same session, call, type and recipient. Only SignalId, set
        // through the with expression, tells them apart.
        RtcSignalEnvelope Signal(string id) => RtcSignalEnvelope.Create("s1", "c1", RtcSignalType.Offer, new EndpointAddress("bob")) with { SignalId = id };
        // These two calls come before InitializeAsync, so the module is not yet set up when they
        // are made.
        await interop.HandleSignalAsync(Signal("first"), video: false);
        await interop.HandleSignalAsync(Signal("second"), video: false);

        var initializing = interop.InitializeAsync(_alice, new EndpointAddress("alice"), default, default).AsTask();
        // Arrives while the queued signals are still being handed over.
        var third = interop.HandleSignalAsync(Signal("third"), video: false).AsTask();
        // Releases every pending handleSignal call, which lets both InitializeAsync and the third
        // signal complete.
        handled.SetVoidResult();
        await Task.WhenAll(initializing, third);

        // The first argument of each handleSignal call is a JSON string. Its signalId property
        // gives the order in which the module received the signals.
        Assert.Equal(["first", "second", "third"], module.Invocations["handleSignal"]
            .Select(call => System.Text.Json.JsonDocument.Parse((string)call.Arguments[0]!).RootElement.GetProperty("signalId").GetString()));
    }

    private static bool HasCallLine(LorrirexChatService chat, string text) =>
        chat.ActiveMessages.Any(message => message.CallEvent is not null && message.Content.StartsWith(text, StringComparison.Ordinal));

    /// <summary>
    /// Fails once waited reaches 10,000, after 200 delays of 50 ms. Time spent evaluating the
    /// condition is not counted.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 10_000, "The condition did not hold within 10 seconds.");
            await Task.Delay(50);
        }
    }
}
