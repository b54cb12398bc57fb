/*
 * Immutable snapshot of one endpoint in a call. It starts out Invited and unmuted, and each change
 * makes a new copy.
 */
namespace Lorrirex;

public sealed record CallParticipant
{
    public required EndpointAddress Endpoint { get; init; }

    public CallParticipantState State { get; init; } = CallParticipantState.Invited;

    public bool AudioMuted { get; init; }

    public bool VideoMuted { get; init; }

    /// <summary>
    /// Both timestamps default to the time of creation, so JoinedAt is filled in even while the
    /// participant is still Invited.
    /// </summary>
    public DateTimeOffset JoinedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    public IReadOnlyDictionary<string, string> Metadata { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}
