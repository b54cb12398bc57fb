/*
 * Declares the call lifecycle: start a call in a conversation, then accept, reject or end it by
 * session id, report per-peer connection state, and send RTC signals. Each state-changing method
 * returns the resulting CallSession.
 */
namespace Lorrirex;

public interface ICallService
{
    /// <summary>
    /// Both events use async handlers typed on ICallService, carrying session changes and incoming
    /// RTC signals.
    /// </summary>
    event AsyncEventHandler<ICallService, CallChangedEventArgs>? CallChanged;
    event AsyncEventHandler<ICallService, RtcSignalReceivedEventArgs>? RtcSignalReceived;
    ValueTask<CallSession> StartCallAsync(string conversationId, CallOptions options,
        CancellationToken cancellationToken = default);
    ValueTask<CallSession> AcceptCallAsync(string sessionId,
        CancellationToken cancellationToken = default);
    ValueTask<CallSession> RejectCallAsync(string sessionId, string? reason = null,
        CancellationToken cancellationToken = default);
    ValueTask<CallSession> EndCallAsync(string sessionId, string? reason = null,
        CancellationToken cancellationToken = default);
    ValueTask<CallSession> ReportPeerConnectionAsync(string sessionId, EndpointAddress peer,
        bool connected, CancellationToken cancellationToken = default);
    ValueTask SendSignalAsync(RtcSignalEnvelope signal,
        CancellationToken cancellationToken = default);
}
