/*
 * Defines the enums shared by message routing, transports, signature checks, call signaling and
 * the admin user listing.
 */
namespace Lorrirex;

public enum RecipientKind
{
    User,
    Group,
    Channel,
    Broadcast,
    Device,
    Conversation
}

public enum TransportMode
{
    Online,
    LocalNetwork,
    PeerToPeer,
    StoreAndForward
}

/// <summary>
/// Stopped is the first member and therefore the zero value, so a default TransportState reads as
/// Stopped.
/// </summary>
public enum TransportState
{
    Stopped,
    Starting,
    Started,
    Degraded,
    Stopping,
    Failed
}

public enum MessagePriority
{
    Low,
    Normal,
    High,
    Emergency
}

public enum PayloadEncoding
{
    Binary,
    Utf8Json,
    Utf8Text,
    Base64
}

/// <summary>
/// Holds the outcome of checking one message's signature, with UnknownKey kept apart from Invalid.
/// </summary>
public enum SignatureVerdict
{
    Valid,
    Invalid,
    Unsigned,
    UnknownKey
}

public enum SignaturePolicy
{
    Disabled,
    AcceptUnsigned,
    Required
}

public enum MessageDirection
{
    Incoming,
    Outgoing
}

public enum MessageOrdering
{
    Global,
    PerConversation
}

public enum MessageResendOutcome
{
    Sent,
    NoTransport,
    InFlight,
    Failed
}

/// <summary>
/// Spans both the call lifecycle, from invite through accept, reject, end or Busy, and the media
/// negotiation steps: offer, answer, ICE candidates, renegotiation and data-channel changes.
/// </summary>
public enum RtcSignalType
{
    CallInvite,
    CallAccepted,
    CallRejected,
    CallEnded,
    Busy,
    Capabilities,
    Offer,
    Answer,
    IceCandidate,
    Renegotiate,
    DataChannelOpen,
    DataChannelClosed,
    MediaDirection
}

public enum UserAdminSort
{
    Name,
    Created
}

public enum UserStatus
{
    Active,
    Suspended,
    Disabled,
    Deleted
}
