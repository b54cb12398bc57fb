/*
 * An immutable record pairing the ID of a message with replacement text.
 */
namespace Lorrirex;

public sealed record MessageEditRequest(string TargetMessageId, string NewText);
