namespace Lorrirex.Client.Components.Shared;

/// <summary>
/// What the invite dialog reports when the user confirms an invite.
/// </summary>
public sealed record ParticipantInviteViewModel(string ConversationId, string ParticipantUserId, string? NewContactName);
