namespace Lorrirex;

/// <summary>
/// Value equality compares Kind and Id, so two recipients built alike are equal.
/// </summary>
public sealed record MessageRecipient
{
    public MessageRecipient(RecipientKind kind, string id)
    {
        // Blank ids are refused for every kind, including a broadcast scope.
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("Recipient id is required.", nameof(id));
        }

        Kind = kind;
        Id = id;
    }

    public RecipientKind Kind { get; }

    public string Id { get; }

    public static MessageRecipient User(string userId) => new(RecipientKind.User, userId);

    public static MessageRecipient Device(string deviceId) => new(RecipientKind.Device, deviceId);

    public static MessageRecipient Conversation(string conversationId) => new(RecipientKind.Conversation, conversationId);

    /// <summary>A named group conversation. The relay expands it to its named members.</summary>
    public static MessageRecipient Group(string groupId) => new(RecipientKind.Group, groupId);

    /// <summary>A named channel conversation. The relay expands it to its named subscribers.</summary>
    public static MessageRecipient Channel(string channelId) => new(RecipientKind.Channel, channelId);

    /// <summary>
    /// The scope defaults to "all" and is stored as the id.
    /// </summary>
    public static MessageRecipient Broadcast(string scope = "all") => new(RecipientKind.Broadcast, scope);

    /// <summary>
    /// Gives forms like "User:abc", using the enum member name.
    /// </summary>
    public override string ToString() => $"{Kind}:{Id}";
}
