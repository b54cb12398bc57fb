namespace Lorrirex;

// Thrown when a conversation operation violates protocol rules. Use the factory methods to produce
// correctly-typed variants.
public sealed class LorrirexConversationException(ConversationErrorKind kind, string message) : InvalidOperationException(message)
{
    /// <summary>
    /// Lets callers map the failure to a response without parsing the message.
    /// </summary>
    public ConversationErrorKind Kind { get; } = kind;

    /// <summary>
    /// Deriving from InvalidOperationException keeps existing catch blocks for that type working.
    /// </summary>
    public static LorrirexConversationException Invalid(string message)
        => new(ConversationErrorKind.Invalid, message);

    public static LorrirexConversationException NotFound(string message)
        => new(ConversationErrorKind.NotFound, message);

    public static LorrirexConversationException Forbidden(string message)
        => new(ConversationErrorKind.Forbidden, message);

    public static LorrirexConversationException Conflict(string message)
        => new(ConversationErrorKind.Conflict, message);
}
