namespace Lorrirex.Client.Components.Shared;

/// <summary>
/// A participant and the new role picked for them.
/// </summary>
public sealed record ParticipantRoleViewModel(string UserId, ConversationRole Role);
