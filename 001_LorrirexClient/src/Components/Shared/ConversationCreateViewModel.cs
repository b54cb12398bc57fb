namespace Lorrirex.Client.Components.Shared;

/// <summary>
/// What the new-conversation dialog reports when the user confirms creation.
/// </summary>
public sealed record ConversationCreateViewModel(
    ConversationKind Kind,
    string Title,
    string Topic,
    IReadOnlyList<string> ParticipantUserIds,
    IReadOnlyList<string> NewContactNames);
