/*
 * Keeps each call as an immutable CallSession in the ICallStore and changes it only through
 * ChangeAsync, which loads, transforms and saves the session while holding the gate. The public
 * methods and the incoming-signal handler both go through that path, so local actions and remote
 * signals on one call are applied one at a time. After a change is saved, the matching signal is
 * sent and CallChanged is raised outside the gate. A call that starts Inviting or Ringing gets a
 * background ring timeout that runs on the _disposed token, so Dispose stops any pending timeouts.
 */
using Microsoft.Extensions.Logging;

namespace Lorrirex;

/// <summary>
/// The call state machine over an <see cref="IRtcSignalingClient"/>. The caller's session goes
/// Inviting, then Active once a peer accepts; the callee's goes Ringing, then Active when it accepts.
/// Either ends as Ended or Rejected, or Failed when the invitation cannot be sent. The call-management
/// signals (invite, accepted, rejected, ended, busy) drive the sessions; every signal of a call that is
/// active here, negotiation included, is then raised as <see cref="RtcSignalReceived"/>.
/// </summary>
public sealed class LorrirexCallService : ICallService, IDisposable
{
    private readonly EndpointAddress _localEndpoint;
    private readonly IConversationStore _conversationStore;
    private readonly IConversationPolicy _policy;
    private readonly ICallStore _callStore;
    private readonly IRtcSignalingClient _signaling;
    private readonly CallServiceOptions _options;
    private readonly ILogger<LorrirexCallService>? _logger;
    // Serializes read-modify-write of sessions; signals are sent and events raised outside it.
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Dispose cancels this, and its token goes to every ring-timeout task, so a pending delay ends
    /// through the OperationCanceledException catch in RingTimeoutAsync.
    /// </summary>
    private readonly CancellationTokenSource _disposed = new();

    public LorrirexCallService(
        EndpointAddress localEndpoint,
        IConversationStore conversationStore,
        IConversationPolicy policy,
        ICallStore callStore,
        IRtcSignalingClient signaling,
        CallServiceOptions? options = null,
        ILogger<LorrirexCallService>? logger = null)
    {
        _localEndpoint = localEndpoint ?? throw new ArgumentNullException(nameof(localEndpoint));
        _conversationStore = conversationStore ?? throw new ArgumentNullException(nameof(conversationStore));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _callStore = callStore ?? throw new ArgumentNullException(nameof(callStore));
        _signaling = signaling ?? throw new ArgumentNullException(nameof(signaling));
        _options = options ?? new CallServiceOptions();
        _logger = logger;
        // Signals can reach the handler as soon as construction returns; Dispose removes this same
        // handler.
        _signaling.SignalReceived += OnSignalReceivedAsync;
    }

    public event AsyncEventHandler<ICallService, CallChangedEventArgs>? CallChanged;

    public event AsyncEventHandler<ICallService, RtcSignalReceivedEventArgs>? RtcSignalReceived;

    /// <summary>
    /// Every timestamp and the ring-timeout delay use the options' TimeProvider, so replacing that
    /// provider controls both.
    /// </summary>
    private DateTimeOffset Now => _options.TimeProvider.GetUtcNow();

    /// <summary>
    /// Invites the conversation's active participants. Only someone who may send to the conversation
    /// may call into it.
    /// </summary>
    public async ValueTask<CallSession> StartCallAsync(string conversationId, CallOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The lookup and the permission check both run before anything is saved, so a missing
        // conversation or a refused caller leaves no session behind.
        var conversation = await _conversationStore.GetAsync(conversationId, cancellationToken).ConfigureAwait(false)
            ?? throw LorrirexConversationException.NotFound($"Conversation '{conversationId}' was not found.");
        if (!await _policy.CanSendAsync(conversation, _localEndpoint, cancellationToken).ConfigureAwait(false))
        {
            throw LorrirexConversationException.Forbidden($"'{_localEndpoint.Id}' cannot call in conversation '{conversationId}'.");
        }

        var now = Now;
        // Only active participants are listed; the local endpoint starts Connecting and everyone
        // else Invited. With the caller, two active peers and one non-active member, the session
        // holds three participants: the caller Connecting and two Invited.
        var session = new CallSession
        {
            Id = Guid.NewGuid().ToString("N"),
            ConversationId = conversation.Id,
            Initiator = _localEndpoint,
            State = CallSessionState.Inviting,
            Options = options,
            Participants = conversation.Participants
                .Where(participant => participant.Status == ConversationParticipantStatus.Active)
                .Select(participant => NewParticipant(
                    participant.Endpoint,
                    participant.Endpoint.IsSameEndpoint(_localEndpoint) ? CallParticipantState.Connecting : CallParticipantState.Invited,
                    now))
                .ToArray(),
            CreatedAt = now,
            UpdatedAt = now,
        };
        // The session is saved before the invitation is sent, so an early acceptance or rejection
        // from a peer finds it in the store.
        await _callStore.SaveAsync(session, cancellationToken).ConfigureAwait(false);
        try
        {
            // The invitation names no single recipient, whereas accept and reject address only the
            // initiator.
            await SendAsync(session, RtcSignalType.CallInvite, null, null, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any send failure other than cancellation saves the session as Failed, with the
            // exception message as its reason, and raises Failed, both on CancellationToken.None
            // so the caller's token cannot stop them; the exception is then rethrown.
            var failed = Finish(session, CallSessionState.Failed, exception.Message);
            await _callStore.SaveAsync(failed, CancellationToken.None).ConfigureAwait(false);
            await RaiseAsync(failed, CallChangeType.Failed, CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        await RaiseAsync(session, CallChangeType.Started, cancellationToken).ConfigureAwait(false);
        // The timeout is armed only after a successful send and the Started event.
        StartRingTimeout(session.Id);
        return session;
    }

    public async ValueTask<CallSession> AcceptCallAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        // Only a Ringing session can be accepted; any other state throws Invalid inside the gate,
        // so nothing is saved. In one saved change the local endpoint becomes Connecting and the
        // session Active.
        var session = await ChangeRequiredAsync(sessionId, current => current.State == CallSessionState.Ringing
            ? WithParticipant(current, _localEndpoint, CallParticipantState.Connecting) with { State = CallSessionState.Active }
            : throw LorrirexConversationException.Invalid($"Call '{sessionId}' is not ringing."), cancellationToken).ConfigureAwait(false);
        // The acceptance goes to the initiator only, and only after the new state is saved and the
        // gate released.
        await SendAsync(session, RtcSignalType.CallAccepted, session.Initiator, null, cancellationToken).ConfigureAwait(false);
        await RaiseAsync(session, CallChangeType.Accepted, cancellationToken).ConfigureAwait(false);
        return session;
    }

    public async ValueTask<CallSession> RejectCallAsync(string sessionId, string? reason = null, CancellationToken cancellationToken = default)
    {
        // The session is finished as Rejected with no FailureReason; the reason argument travels
        // only in the signal to the initiator.
        var session = await ChangeRequiredAsync(sessionId, current => current.State == CallSessionState.Ringing
            ? Finish(current, CallSessionState.Rejected, null)
            : throw LorrirexConversationException.Invalid($"Call '{sessionId}' is not ringing."), cancellationToken).ConfigureAwait(false);
        await SendAsync(session, RtcSignalType.CallRejected, session.Initiator, reason, cancellationToken).ConfigureAwait(false);
        await RaiseAsync(session, CallChangeType.Rejected, cancellationToken).ConfigureAwait(false);
        return session;
    }

    /// <summary>Ending a call that is no longer active returns it unchanged.</summary>
    public async ValueTask<CallSession> EndCallAsync(string sessionId, string? reason = null, CancellationToken cancellationToken = default)
    {
        // The change returns null for a session that is no longer active, so nothing is sent or
        // raised and the stored session comes back; a null session means the id is unknown.
        var (session, changed) = await ChangeAsync(sessionId, current => current.IsActive ? Finish(current, CallSessionState.Ended, null) : null, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            throw LorrirexConversationException.NotFound($"Call '{sessionId}' was not found.");
        }

        if (changed)
        {
            // The end signal names no single recipient and carries the given reason, which is not
            // stored on the session.
            await SendAsync(session, RtcSignalType.CallEnded, null, reason, cancellationToken).ConfigureAwait(false);
            await RaiseAsync(session, CallChangeType.Ended, cancellationToken).ConfigureAwait(false);
        }

        return session;
    }

    /// <summary>
    /// A peer link coming up makes the call Active and raises Connected; one dropping makes it
    /// Reconnecting. A call that is no longer active is returned unchanged.
    /// </summary>
    public async ValueTask<CallSession> ReportPeerConnectionAsync(string sessionId, EndpointAddress peer, bool connected, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(peer);
        // Only the reported peer and the session state change; a peer not yet listed is appended
        // by WithParticipant. For example, a drop on an Active call sets that peer and the session
        // to Reconnecting, and a later report with connected set returns them to Connected and
        // Active if the session still counts as active.
        var (session, changed) = await ChangeAsync(sessionId, current => !current.IsActive ? null : connected
            ? WithParticipant(current, peer, CallParticipantState.Connected) with { State = CallSessionState.Active }
            : WithParticipant(current, peer, CallParticipantState.Reconnecting) with { State = CallSessionState.Reconnecting },
            cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            throw LorrirexConversationException.NotFound($"Call '{sessionId}' was not found.");
        }

        if (changed)
        {
            await RaiseAsync(session, connected ? CallChangeType.Connected : CallChangeType.Reconnecting, cancellationToken).ConfigureAwait(false);
        }

        return session;
    }

    /// <summary>
    /// Passes the envelope straight to the signaling client, with no session check and no state
    /// change.
    /// </summary>
    public ValueTask SendSignalAsync(RtcSignalEnvelope signal, CancellationToken cancellationToken = default)
        => _signaling.SendSignalAsync(signal, cancellationToken);

    public void Dispose()
    {
        // Unsubscribing stops new signals from reaching the handler, and cancelling ends every
        // pending ring timeout.
        _signaling.SignalReceived -= OnSignalReceivedAsync;
        _disposed.Cancel();
    }

    private async ValueTask OnSignalReceivedAsync(IRtcSignalingClient sender, RtcSignalReceivedEventArgs args, CancellationToken cancellationToken = default)
    {
        var signal = args.Signal;
        // Signal types not listed here, such as negotiation signals, change no session and go
        // straight to the forwarding check below.
        switch (signal.Type)
        {
            case RtcSignalType.CallInvite:
                await OnInviteAsync(signal, cancellationToken).ConfigureAwait(false);
                break;
            case RtcSignalType.CallAccepted:
                // An acceptance sets its sender to Connecting and the session to Active, appending
                // the sender if it was not listed; the event is raised only when a change was
                // saved.
                var (accepted, changed) = await ChangeAsync(signal.SessionId, current => current.IsActive
                    ? WithParticipant(current, signal.From, CallParticipantState.Connecting) with { State = CallSessionState.Active }
                    : null, cancellationToken).ConfigureAwait(false);
                if (changed)
                {
                    await RaiseAsync(accepted!, CallChangeType.Accepted, cancellationToken).ConfigureAwait(false);
                }

                break;
            // Rejected or Busy while the call is still Inviting finishes it as Rejected;
            // CallEnded, or any of the three once past Inviting, finishes it as Ended. With two
            // invited peers, the first Busy only marks that peer Left; the second Busy leaves no
            // remote participant and finishes the session Rejected.
            case RtcSignalType.CallRejected or RtcSignalType.CallEnded or RtcSignalType.Busy:
                // The peer leaves; the call ends here only when no other remote participant is left.
                var (left, leftChanged) = await ChangeAsync(signal.SessionId, current => current.IsActive
                    ? Leave(current, signal.From, signal.Type != RtcSignalType.CallEnded && current.State == CallSessionState.Inviting
                        ? CallSessionState.Rejected
                        : CallSessionState.Ended)
                    : null, cancellationToken).ConfigureAwait(false);
                // While other remote participants remain, the peer is saved as Left but no
                // CallChanged is raised.
                if (leftChanged && left!.State is CallSessionState.Rejected or CallSessionState.Ended)
                {
                    await RaiseAsync(left, left.State == CallSessionState.Rejected ? CallChangeType.Rejected : CallChangeType.Ended, cancellationToken).ConfigureAwait(false);
                }

                break;
        }

        // Once the session has taken the signal's change, every signal of a call still active here
        // is passed on; those of unknown or finished calls are not.
        if (await _callStore.GetAsync(signal.SessionId, cancellationToken).ConfigureAwait(false) is { IsActive: true })
        {
            // The store is read again after the switch, outside the gate, so the check sees the
            // state this signal produced, such as a just-saved Ringing session for an invitation.
            await AsyncEventInvoker.InvokeAsync(RtcSignalReceived, this, args, _logger, cancellationToken).ConfigureAwait(false);
        }
    }

    private async ValueTask OnInviteAsync(RtcSignalEnvelope signal, CancellationToken cancellationToken)
    {
        // The id, conversation and options come from the signal, and a signal without options
        // gives an audio-only call. The inviter starts Connecting and the local endpoint Ringing.
        var now = Now;
        var session = new CallSession
        {
            Id = signal.SessionId,
            ConversationId = signal.ConversationId,
            Initiator = signal.From,
            State = CallSessionState.Ringing,
            Options = signal.CallOptions ?? CallOptions.AudioOnly(),
            Participants = [NewParticipant(signal.From, CallParticipantState.Connecting, now), NewParticipant(_localEndpoint, CallParticipantState.Ringing, now)],
            CreatedAt = now,
            UpdatedAt = now,
        };
        // Checking and saving under the gate stops two copies of one invitation from both creating
        // the session; a duplicate returns before Incoming is raised or a second timeout starts.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A repeated invitation for a known session is ignored.
            if (await _callStore.GetAsync(session.Id, cancellationToken).ConfigureAwait(false) is not null)
            {
                return;
            }

            await _callStore.SaveAsync(session, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        await RaiseAsync(session, CallChangeType.Incoming, cancellationToken).ConfigureAwait(false);
        StartRingTimeout(session.Id);
    }

    /// <summary>
    /// A call still inviting or ringing after the ring timeout ends with the reason "timeout"; the
    /// caller also tells the invitees.
    /// </summary>
    private void StartRingTimeout(string sessionId)
    {
        // With the timeout disabled, an Inviting or Ringing session stays so until it is accepted,
        // rejected or ended.
        if (_options.EnableRingTimeout)
        {
            // The task is not awaited; RingTimeoutAsync catches its own exceptions, logging all
            // but cancellation.
            _ = RingTimeoutAsync(sessionId, _disposed.Token);
        }
    }

    private async Task RingTimeoutAsync(string sessionId, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(_options.RingTimeout, _options.TimeProvider, cancellationToken).ConfigureAwait(false);
            // Only a session still Inviting or Ringing is finished; one already accepted or
            // finished makes the change return null, and the task stops.
            var (session, changed) = await ChangeAsync(sessionId, current => current.State is CallSessionState.Inviting or CallSessionState.Ringing
                ? Finish(current, CallSessionState.Ended, "timeout")
                : null, cancellationToken).ConfigureAwait(false);
            if (!changed)
            {
                return;
            }

            // Only the caller sends CallEnded; a callee whose ringing timed out just ends its own
            // copy.
            if (session!.Initiator.IsSameEndpoint(_localEndpoint))
            {
                await SendAsync(session, RtcSignalType.CallEnded, null, "timeout", cancellationToken).ConfigureAwait(false);
            }

            await RaiseAsync(session, CallChangeType.Ended, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(exception, "Ring timeout of call {SessionId} failed.", sessionId);
        }
    }

    /// <summary>
    /// Applies a change to the stored session under the gate. The change returns null to leave the
    /// session as it is; the result is null for an unknown session.
    /// </summary>
    private async ValueTask<(CallSession? Session, bool Changed)> ChangeAsync(string sessionId, Func<CallSession, CallSession?> change, CancellationToken cancellationToken)
    {
        // Read, change and save form one step against other ChangeAsync calls and OnInviteAsync.
        // The change delegate runs inside the gate, so when it throws, as Accept and Reject do for
        // a call that is not ringing, the gate is released and nothing is saved.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await _callStore.GetAsync(sessionId, cancellationToken).ConfigureAwait(false);
            var next = current is null ? null : change(current);
            if (next is null)
            {
                // Returning the current session with Changed false lets callers tell an unknown id
                // (null session) from a declined change.
                return (current, false);
            }

            await _callStore.SaveAsync(next, cancellationToken).ConfigureAwait(false);
            return (next, true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Meant for changes that never return null, so a null Session here means only an unknown id,
    /// which becomes NotFound.
    /// </summary>
    private async ValueTask<CallSession> ChangeRequiredAsync(string sessionId, Func<CallSession, CallSession> change, CancellationToken cancellationToken)
        => (await ChangeAsync(sessionId, change, cancellationToken).ConfigureAwait(false)).Session
            ?? throw LorrirexConversationException.NotFound($"Call '{sessionId}' was not found.");

    /// <summary>
    /// The peer is marked Left, and the session is finished only when every participant other than
    /// the local endpoint is Left. With the local endpoint, A already Left and B Invited, B leaving
    /// finishes the session in the given terminal state.
    /// </summary>
    private CallSession Leave(CallSession session, EndpointAddress peer, CallSessionState terminal)
    {
        var left = WithParticipant(session, peer, CallParticipantState.Left);
        return left.Participants.Any(participant => !participant.Endpoint.IsSameEndpoint(_localEndpoint) && participant.State != CallParticipantState.Left)
            ? left
            : Finish(left, terminal, null);
    }

    /// <summary>
    /// Finishing also marks the local endpoint Left and stamps EndedAt; FailureReason is set only
    /// when the caller passes one, as on a failed send or a timeout.
    /// </summary>
    private CallSession Finish(CallSession session, CallSessionState state, string? failureReason)
        => WithParticipant(session, _localEndpoint, CallParticipantState.Left) with { State = state, EndedAt = Now, FailureReason = failureReason };

    /// <summary>
    /// Endpoints are matched with IsSameEndpoint. A listed participant gets the new state and
    /// UpdatedAt while keeping its JoinedAt, an unlisted one is appended, and either way a new
    /// array and session record are returned with UpdatedAt bumped.
    /// </summary>
    private CallSession WithParticipant(CallSession session, EndpointAddress endpoint, CallParticipantState state)
    {
        var now = Now;
        var participants = session.Participants.Any(participant => participant.Endpoint.IsSameEndpoint(endpoint))
            ? session.Participants.Select(participant => participant.Endpoint.IsSameEndpoint(endpoint) ? participant with { State = state, UpdatedAt = now } : participant)
            : session.Participants.Append(NewParticipant(endpoint, state, now));
        return session with { Participants = participants.ToArray(), UpdatedAt = now };
    }

    /// <summary>
    /// JoinedAt and UpdatedAt both start at the same instant.
    /// </summary>
    private static CallParticipant NewParticipant(EndpointAddress endpoint, CallParticipantState state, DateTimeOffset now)
        => new() { Endpoint = endpoint, State = state, JoinedAt = now, UpdatedAt = now };

    /// <summary>
    /// Every signal carries the session's options and the local endpoint as sender; OnInviteAsync
    /// on the receiving side reads those options from the invitation.
    /// </summary>
    private ValueTask SendAsync(CallSession session, RtcSignalType type, EndpointAddress? to, string? reason, CancellationToken cancellationToken)
        => _signaling.SendSignalAsync(
            RtcSignalEnvelope.Create(session.Id, session.ConversationId, type, _localEndpoint, to) with { CallOptions = session.Options, Reason = reason },
            cancellationToken);

    /// <summary>
    /// The event args carry the session as saved, so handlers see the state this change produced.
    /// </summary>
    private ValueTask RaiseAsync(CallSession session, CallChangeType changeType, CancellationToken cancellationToken)
        => AsyncEventInvoker.InvokeAsync(CallChanged, this, new CallChangedEventArgs(session, changeType), _logger, cancellationToken);
}
