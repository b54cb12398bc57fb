/*
 * Defines the data shapes exchanged with the API and over the socket. A socket frame is an
 * envelope: its Type string names the kind, and each factory method fills only the payload that
 * matches. The create, invite and update requests use init-only properties, so their values are
 * set once when the object is built.
 */
namespace Lorrirex;

/// <summary>
/// Size is a long, so it can hold byte counts above the int range.
/// </summary>
public sealed record LorrirexFileInfo(
    string FileId,
    string FileName,
    string ContentType,
    long Size,
    DateTimeOffset UploadedAt);

/// <summary>Body of <c>PUT api/v1/me/profile</c>; a null field is left unchanged.</summary>
public sealed record LorrirexProfileUpdateRequest(string? DisplayName = null);

/// <summary>
/// Every payload is optional, so Type is the only field set on each frame and tells a reader which
/// payload to look at.
/// </summary>
public sealed record LorrirexSocketFrame(
    string Type,
    LorrirexMessageRecord? Message = null,
    DeliveryReceipt? Receipt = null,
    PresenceUpdate? Presence = null,
    TypingNotice? Typing = null,
    string? Error = null,
    ReadNotice? Read = null,
    string? MessageId = null,
    ConversationChangeNotice? Conversation = null,
    ContactChangeNotice? Contact = null)
{
    public const string MessageType = "message";
    public const string ReceiptType = "receipt";
    public const string PresenceType = "presence";
    public const string TypingType = "typing";
    public const string ErrorType = "error";
    public const string ReadType = "read";
    public const string ConversationType = "conversation";
    public const string ContactType = "contact";
    public const string SyncType = "sync";

    /// <summary>
    /// A sync frame carries only its Type, with every payload left null.
    /// </summary>
    public static LorrirexSocketFrame ForSyncHello() => new(SyncType);

    public static LorrirexSocketFrame ForConversation(ConversationChangeNotice notice) => new(ConversationType, Conversation: notice);

    public static LorrirexSocketFrame ForContact(ContactChangeNotice notice) => new(ContactType, Contact: notice);

    public static LorrirexSocketFrame ForMessage(LorrirexMessageRecord message) => new(MessageType, Message: message);

    public static LorrirexSocketFrame ForReceipt(DeliveryReceipt receipt) => new(ReceiptType, Receipt: receipt);

    public static LorrirexSocketFrame ForPresence(PresenceUpdate presence) => new(PresenceType, Presence: presence);

    public static LorrirexSocketFrame ForTyping(TypingNotice typing) => new(TypingType, Typing: typing);

    public static LorrirexSocketFrame ForRead(ReadNotice read) => new(ReadType, Read: read);

    /// <summary>
    /// The only factory that fills two fields: the error text, plus the message id when one is
    /// given.
    /// </summary>
    public static LorrirexSocketFrame ForError(string error, string? messageId = null) =>
        new(ErrorType, Error: error, MessageId: messageId);
}

/// <summary>
/// Visibility is Private and both lists are empty when not set, so a reader never gets null for
/// them.
/// </summary>
public sealed record LorrirexConversationCreateRequest
{
    public ConversationKind Kind { get; init; }
    public string? Title { get; init; }
    public string? Topic { get; init; }
    public ConversationVisibility Visibility { get; init; } = ConversationVisibility.Private;
    public IReadOnlyList<string> ParticipantUserIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> NewContactNames { get; init; } = Array.Empty<string>();
}

/// <summary>
/// ConversationId defaults to an empty string rather than null. The participant id and new contact
/// name are both optional.
/// </summary>
public sealed record LorrirexParticipantInviteRequest
{
    public string ConversationId { get; init; } = string.Empty;
    public string? ParticipantUserId { get; init; }
    public string? NewContactName { get; init; }
}

/// <summary>
/// Both fields are nullable, so a request can carry a title, a topic, both or neither.
/// </summary>
public sealed record LorrirexConversationUpdateRequest
{
    public string? Title { get; init; }
    public string? Topic { get; init; }
}
