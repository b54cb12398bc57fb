/*
 * An immutable record naming, by its ID, the message to delete.
 */
namespace Lorrirex;

public sealed record MessageDeleteRequest(string TargetMessageId);
