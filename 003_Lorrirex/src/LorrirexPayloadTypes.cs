/*
 * String constants that name payload media types. Three standard types cover raw bytes, JSON and
 * plain text, and vendor-specific JSON types cover each kind of control or event payload. Because
 * they are const, each value is compiled into every caller, so a changed value takes effect only
 * after callers are rebuilt.
 */
namespace Lorrirex;

public static class LorrirexPayloadTypes
{
    public const string Binary = "application/octet-stream";
    public const string Json = "application/json";
    public const string Text = "text/plain";
    /// <summary>
    /// Every vendor type follows one pattern: the application/vnd.lorrirex. prefix, a kind name,
    /// then the +json suffix.
    /// </summary>
    public const string RtcSignal = "application/vnd.lorrirex.rtc.signal+json";
    public const string Receipt = "application/vnd.lorrirex.receipt+json";
    public const string Presence = "application/vnd.lorrirex.presence+json";
    public const string Typing = "application/vnd.lorrirex.typing+json";
    public const string Delete = "application/vnd.lorrirex.delete+json";
    public const string Edit = "application/vnd.lorrirex.edit+json";
    public const string Reaction = "application/vnd.lorrirex.reaction+json";
    public const string File = "application/vnd.lorrirex.file+json";
    public const string CallEvent = "application/vnd.lorrirex.call-event+json";
    public const string Read = "application/vnd.lorrirex.read+json";
    public const string SendFailure = "application/vnd.lorrirex.send-failure+json";
    public const string Location = "application/vnd.lorrirex.location+json";
    public const string ConversationChanged = "application/vnd.lorrirex.conversation+json";
    public const string ContactChanged = "application/vnd.lorrirex.contact+json";
}
