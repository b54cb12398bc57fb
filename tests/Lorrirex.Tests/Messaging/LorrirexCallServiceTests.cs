/*
 * Drives the call service between two started clients from ClientPair that share one conversation.
 * Record subscribes to CallChanged before the action, and the assertions follow each awaited call
 * directly, so they rely on the peer's events having been raised by the time the call returns. The
 * tests cover the offer, accept and end path on both sides, rejection, and that signals stop
 * reaching the peer once the call has ended.
 */
namespace Lorrirex.Tests.Messaging;

public sealed class LorrirexCallServiceTests
{
    [Fact]
    public async Task A_call_offered_by_one_is_incoming_at_the_other_accepted_and_ended_on_both_sides()
    {
        await using var pair = await ClientPair.StartAsync();
        // Start recording both sides before the call is started, or the first events would be
        // missed.
        var aliceChanges = Record(pair.Alice.Client.Calls);
        var bobChanges = Record(pair.Bob.Client.Calls);

        var call = await pair.Alice.Client.StartVideoCallAsync(ClientPair.ConversationId);
        var incoming = Assert.Single(bobChanges);
        // Bob sees the call ringing as incoming, with the same id and with video on because Alice
        // started a video call.
        Assert.Equal((call.Id, CallChangeType.Incoming, CallSessionState.Ringing, true), (incoming.Session.Id, incoming.ChangeType, incoming.Session.State, incoming.Session.Options.Video));

        await pair.Bob.Client.Calls.AcceptCallAsync(call.Id);
        await pair.Alice.Client.Calls.EndCallAsync(call.Id);

        // The caller sees Started instead of Incoming, and its Accepted entry already carries the
        // Active state.
        Assert.Equal([CallChangeType.Started, CallChangeType.Accepted, CallChangeType.Ended], aliceChanges.Select(change => change.ChangeType));
        Assert.Equal(CallSessionState.Active, aliceChanges[1].Session.State);
        Assert.Equal([CallChangeType.Incoming, CallChangeType.Accepted, CallChangeType.Ended], bobChanges.Select(change => change.ChangeType));
        // Each client keeps its own call record, and both records end in Ended.
        Assert.Equal(CallSessionState.Ended, (await pair.Alice.Client.CallStore.GetAsync(call.Id))!.State);
        Assert.Equal(CallSessionState.Ended, (await pair.Bob.Client.CallStore.GetAsync(call.Id))!.State);
    }

    [Fact]
    public async Task A_rejected_call_ends_as_rejected_for_the_caller_and_cannot_be_accepted_afterwards()
    {
        await using var pair = await ClientPair.StartAsync();
        var aliceChanges = Record(pair.Alice.Client.Calls);
        var call = await pair.Alice.Client.StartAudioCallAsync(ClientPair.ConversationId);

        await pair.Bob.Client.Calls.RejectCallAsync(call.Id, "busy");

        Assert.Equal([CallChangeType.Started, CallChangeType.Rejected], aliceChanges.Select(change => change.ChangeType));
        Assert.Equal(CallSessionState.Rejected, (await pair.Alice.Client.CallStore.GetAsync(call.Id))!.State);
        // Once rejected, the call can no longer be accepted by Bob; the attempt is refused with a
        // conversation exception.
        await Assert.ThrowsAsync<LorrirexConversationException>(() => pair.Bob.Client.Calls.AcceptCallAsync(call.Id).AsTask());
    }

    [Fact]
    public async Task Signals_reach_the_peer_only_while_the_call_is_active()
    {
        await using var pair = await ClientPair.StartAsync();
        var signals = new List<RtcSignalType>();
        pair.Bob.Client.Calls.RtcSignalReceived += (_, args, _) =>
        {
            signals.Add(args.Signal.Type);
            return ValueTask.CompletedTask;
        };
        var alice = pair.Alice.Client;
        var call = await alice.StartAudioCallAsync(ClientPair.ConversationId);
        // An Offer signal for the call with a minimal SDP body; the late copy below gets its own
        // SignalId so it is distinct from this one.
        var offer = RtcSignalEnvelope.Create(call.Id, call.ConversationId, RtcSignalType.Offer, alice.LocalEndpoint) with { Sdp = "v=0" };

        await alice.Calls.SendSignalAsync(offer);
        await alice.Calls.EndCallAsync(call.Id);
        await alice.Calls.SendSignalAsync(offer with { SignalId = "late" });

        // The invite from starting the call and the offer arrive, but the signal sent after
        // EndCallAsync does not.
        Assert.Equal([RtcSignalType.CallInvite, RtcSignalType.Offer], signals);
    }

    /// <summary>
    /// Returns a list that the handler fills as events arrive; the handler completes synchronously.
    /// </summary>
    private static List<CallChangedEventArgs> Record(ICallService calls)
    {
        var changes = new List<CallChangedEventArgs>();
        calls.CallChanged += (_, args, _) =>
        {
            changes.Add(args);
            return ValueTask.CompletedTask;
        };
        return changes;
    }
}
