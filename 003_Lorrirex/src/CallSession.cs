/*
 * Immutable record of one call. It holds the call's conversation, the endpoint that started it,
 * its state, options and participants, its timestamps and an optional failure reason. A new
 * session starts as Draft, audio-only and with no participants.
 */
namespace Lorrirex;

public sealed record CallSession
{
    public required string Id { get; init; }

    public required string ConversationId { get; init; }

    public required EndpointAddress Initiator { get; init; }

    public CallSessionState State { get; init; } = CallSessionState.Draft;

    public CallOptions Options { get; init; } = CallOptions.AudioOnly();

    public IReadOnlyList<CallParticipant> Participants { get; init; } = Array.Empty<CallParticipant>();

    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? EndedAt { get; init; }

    public string? FailureReason { get; init; }

    public IReadOnlyDictionary<string, string> Metadata { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// True for each in-progress state, Ending included. Draft and any state not listed here count
    /// as inactive.
    /// </summary>
    public bool IsActive =>
        State is CallSessionState.Inviting or CallSessionState.Ringing or CallSessionState.Active or CallSessionState.Reconnecting or CallSessionState.Ending;
}
