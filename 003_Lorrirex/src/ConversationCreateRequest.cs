/*
 * An input record for creating a conversation. Only kind and creator are required, while id and
 * title may stay null, and participants and metadata default to empty collections. Copies made
 * through `with` share the same participant list and metadata instances.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorrirex;

public sealed record ConversationCreateRequest
{
    /// <summary>
    /// The attribute lets the `with` copy skip the required-member check, because it assigns Kind
    /// and CreatedBy itself.
    /// </summary>
    [SetsRequiredMembers]
    private ConversationCreateRequest(ConversationCreateRequest original)
    {
        Id = original.Id;
        Kind = original.Kind;
        CreatedBy = original.CreatedBy;
        Title = original.Title;
        Topic = original.Topic;
        Visibility = original.Visibility;
        Participants = original.Participants;
        Metadata = original.Metadata;
    }

    public ConversationCreateRequest()
    {
        Participants = Array.Empty<ConversationParticipant>();
        Metadata = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public string? Id { get; init; }
    public required ConversationKind Kind { get; init; }
    public required EndpointAddress CreatedBy { get; init; }
    public string? Title { get; init; }
    public string? Topic { get; init; }
    public ConversationVisibility Visibility { get; init; }
    public IReadOnlyList<ConversationParticipant> Participants { get; init; }
    public IReadOnlyDictionary<string, string> Metadata { get; init; }
}
