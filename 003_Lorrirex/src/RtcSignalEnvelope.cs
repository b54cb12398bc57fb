namespace Lorrirex;

using System;
using System.Collections.Generic;

/// <summary>Records the SDP or ICE payload carried inside a Lorrirex message.</summary>
public sealed record RtcSignalEnvelope
{
    /// <summary>Stable identifier used to identify retries and responses to this signal.</summary>
    public string SignalId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>Call attempt identifier. Use a new value when retrying after a terminal call state.</summary>
    public required string SessionId { get; init; }

    /// <summary>Conversation that carries the signal.</summary>
    public required string ConversationId { get; init; }

    /// <summary>Signaling operation represented by this payload.</summary>
    public required RtcSignalType Type { get; init; }

    /// <summary>Authenticated user or device sending the signal.</summary>
    public required EndpointAddress From { get; init; }

    /// <summary>Preferred destination for targeted signals; responses may include the peer's endpoint.</summary>
    public EndpointAddress? To { get; init; }

    /// <summary>Session description from <c>RTCSessionDescription.sdp</c>.</summary>
    public string? Sdp { get; init; }

    /// <summary>JSON candidate value from <c>RTCIceCandidate.toJSON()</c>.</summary>
    public string? Candidate { get; init; }

    /// <summary><c>RTCIceCandidate.sdpMid</c>, when available.</summary>
    public string? SdpMid { get; init; }

    /// <summary><c>RTCIceCandidate.sdpMLineIndex</c>, when available.</summary>
    public int? SdpMLineIndex { get; init; }

    /// <summary>Call media options and current local media state.</summary>
    public CallOptions? CallOptions { get; init; }

    /// <summary>Opaque terminal-state explanation, such as <c>hangup</c>, <c>busy</c>, or <c>decline</c>.</summary>
    public string? Reason { get; init; }

    /// <summary>UTC creation time.</summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Application-defined protocol metadata.</summary>
    public IReadOnlyDictionary<string, string> Parameters { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Creates an envelope. User-originated signals should set <paramref name="from" /> to this user.</summary>
    public static RtcSignalEnvelope Create(
        string sessionId,
        string conversationId,
        RtcSignalType type,
        EndpointAddress from,
        EndpointAddress? to = null) =>
        new()
        {
            SessionId = sessionId,
            ConversationId = conversationId,
            Type = type,
            From = from ?? throw new ArgumentNullException(nameof(from)),
            To = to,
        };
}

/// <summary>Describes one STUN or TURN server URL.</summary>
public sealed record RtcIceServer
{
    /// <summary>Pass to <c>new RTCIceServer({ urls, username, credential })</c>.</summary>
    public required string Urls { get; init; }

    /// <summary>TURN username, when applicable.</summary>
    public string? UserName { get; init; }

    /// <summary>TURN credential, when applicable.</summary>
    public string? Credential { get; init; }
}

/// <summary>Event data for a received call signal and the message envelope that carried it.</summary>
public sealed class RtcSignalReceivedEventArgs : EventArgs
{
    /// <summary>
    /// Both arguments are required, so handlers can read Signal and Envelope without null checks.
    /// </summary>
    public RtcSignalReceivedEventArgs(RtcSignalEnvelope signal, MessageEnvelope envelope)
    {
        Signal = signal ?? throw new ArgumentNullException(nameof(signal));
        Envelope = envelope ?? throw new ArgumentNullException(nameof(envelope));
    }

    /// <summary>
    /// The decoded call signal, whose From has already been matched to the envelope's sender.
    /// </summary>
    public RtcSignalEnvelope Signal { get; }

    /// <summary>
    /// The carrying envelope, kept so handlers can read its message id, sender and headers.
    /// </summary>
    public MessageEnvelope Envelope { get; }
}
