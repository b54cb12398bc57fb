/*
 * An immutable conversation record holding identity, kind, title, timestamps, visibility,
 * participants and string metadata, with lookups that find a participant by endpoint. Copies made
 * with a `with` expression reuse the same participant list and metadata instances rather than
 * cloning them.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorrirex;

public sealed record Conversation
{
    /// <summary>
    /// This is the copy constructor behind `with` expressions. The attribute lets it stand in for
    /// the required members, since it assigns Id, Kind and Title itself.
    /// </summary>
    [SetsRequiredMembers]
    private Conversation(Conversation original)
    {
        Id = original.Id;
        Kind = original.Kind;
        Title = original.Title;
        Topic = original.Topic;
        CreatedBy = original.CreatedBy;
        CreatedAt = original.CreatedAt;
        UpdatedAt = original.UpdatedAt;
        Visibility = original.Visibility;
        Participants = original.Participants;
        Metadata = original.Metadata;
    }

    public Conversation()
    {
        // Each property reads the clock separately, so UpdatedAt can be a tick later than
        // CreatedAt.
        CreatedAt = DateTimeOffset.UtcNow;
        UpdatedAt = DateTimeOffset.UtcNow;
        Participants = Array.Empty<ConversationParticipant>();
        Metadata = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public required string Id { get; init; }
    public required ConversationKind Kind { get; init; }
    public required string Title { get; init; }
    public string? Topic { get; init; }
    public EndpointAddress? CreatedBy { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public ConversationVisibility Visibility { get; init; }
    public IReadOnlyList<ConversationParticipant> Participants { get; init; }
    public IReadOnlyDictionary<string, string> Metadata { get; init; }

    public bool HasActiveParticipant(EndpointAddress endpoint) => FindParticipant(endpoint)?.Status == ConversationParticipantStatus.Active;

    public ConversationParticipant? FindParticipant(EndpointAddress endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // Returns the first match in list order, so any later duplicate entries for the same
        // endpoint are ignored.
        return Participants.FirstOrDefault(participant => participant.Endpoint.IsSameEndpoint(endpoint));
    }
}
