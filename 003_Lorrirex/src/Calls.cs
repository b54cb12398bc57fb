/*
 * Enumerations for call change events, participant states, session states and media topology. None
 * set explicit values, so declaration order fixes each numeric value.
 */
namespace Lorrirex;

public enum CallChangeType
{
    Started,
    Incoming,
    Accepted,
    Rejected,
    Connected,
    Reconnecting,
    Ended,
    Failed
}

public enum CallParticipantState
{
    Invited,
    Ringing,
    Connecting,
    Connected,
    Reconnecting,
    Disconnected,
    Left
}

public enum CallSessionState
{
    Created,
    Ringing,
    Connecting,
    Connected,
    Reconnecting,
    DowngradedToAudio,
    Ended,
    Failed,
    Rejected,
    Draft,
    Inviting,
    Active,
    Ending
}

public enum CallTopology
{
    DirectPeer,
    Mesh,
    Sfu
}
