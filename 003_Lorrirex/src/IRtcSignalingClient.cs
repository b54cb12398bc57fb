namespace Lorrirex;

/// <summary>
/// Call-signaling surface: sends signals and surfaces received ones.
/// </summary>
public interface IRtcSignalingClient
{
    /// <summary>
    /// Async handlers let the receiver finish processing a signal before the next one is raised.
    /// </summary>
    event AsyncEventHandler<IRtcSignalingClient, RtcSignalReceivedEventArgs>? SignalReceived;
    ValueTask SendSignalAsync(RtcSignalEnvelope signal, CancellationToken cancellationToken = default);
}
