using System.Collections.Concurrent;

namespace Lorrirex;

public enum ConversationKind
{
    Direct,
    Group,
    Channel,
    Broadcast
}

public enum ConversationVisibility
{
    Private,
    Unlisted,
    Public
}

public enum CreationPolicy
{
    Everyone,
    AdminsOnly
}

/// <summary>
/// Role within one conversation, separate from the account-wide LorrirexRole. Members carry no
/// explicit values, so their order fixes each numeric value.
/// </summary>
public enum ConversationRole
{
    Guest,
    Member,
    Admin,
    Owner
}

public enum ConversationParticipantStatus
{
    Invited,
    Active,
    Removed,
    Blocked
}

/// <summary>
/// Failure category of a conversation operation. The category is the retained
/// presentation input: the result is an HTTP status, not a security mode.
/// </summary>
public enum ConversationErrorKind
{
    /// <summary>Caller error: unknown kind, empty creator list, or similar invalid input.</summary>
    Invalid,
    /// <summary>The conversation or a named principal does not exist.</summary>
    NotFound,
    /// <summary>The caller lacks the role, or the principal is blocked.</summary>
    Forbidden,
    /// <summary>The operation is valid but the subject is in the wrong state.</summary>
    Conflict
}
