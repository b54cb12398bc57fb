/*
 * An immutable record of a reaction emoji on a message; Remove defaults to false when omitted.
 */
namespace Lorrirex;

public sealed record MessageReactionRequest(string TargetMessageId, string Emoji, bool Remove = false);
