/*
 * A record for one member of a conversation, holding endpoint, role, status, join and removal
 * times, read position and metadata. A new instance defaults to an active member joined now, and
 * `with` copies share the metadata dictionary.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorrirex;

public sealed record ConversationParticipant
{
    [SetsRequiredMembers]
    private ConversationParticipant(ConversationParticipant original)
    {
        Endpoint = original.Endpoint;
        Role = original.Role;
        Status = original.Status;
        JoinedAt = original.JoinedAt;
        RemovedAt = original.RemovedAt;
        LastReadMessageId = original.LastReadMessageId;
        LastReadSequence = original.LastReadSequence;
        Metadata = original.Metadata;
    }

    public ConversationParticipant()
    {
        // These defaults hold only when an initializer leaves them unset. For example, new
        // ConversationParticipant { Endpoint = e } gives an active Member joined at construction
        // time.
        Role = ConversationRole.Member;
        Status = ConversationParticipantStatus.Active;
        JoinedAt = DateTimeOffset.UtcNow;
        Metadata = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public required EndpointAddress Endpoint { get; init; }
    public ConversationRole Role { get; init; }
    public ConversationParticipantStatus Status { get; init; }
    public DateTimeOffset JoinedAt { get; init; }
    public DateTimeOffset? RemovedAt { get; init; }
    public string? LastReadMessageId { get; init; }
    public long? LastReadSequence { get; init; }
    public IReadOnlyDictionary<string, string> Metadata { get; init; }

    public string Key => Endpoint.Key;
}
