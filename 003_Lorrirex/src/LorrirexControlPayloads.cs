using System.Text.Json;

namespace Lorrirex;

/// <summary>
/// Sorts payload type strings into overlapping sets. Matching is exact and case-sensitive, so any
/// variant spelling, or an empty string, falls into none of them.
/// </summary>
public static class LorrirexControlPayloads
{
    public static bool IsEphemeral(string payloadType) => payloadType is "application/vnd.lorrirex.rtc.signal+json" or "application/vnd.lorrirex.receipt+json" or "application/vnd.lorrirex.presence+json" or "application/vnd.lorrirex.location+json" or "application/vnd.lorrirex.typing+json" or "application/vnd.lorrirex.read+json" or "application/vnd.lorrirex.send-failure+json" or "application/vnd.lorrirex.conversation+json" or "application/vnd.lorrirex.contact+json";
    /// <summary>
    /// Every server-authority type is also ephemeral, but rtc.signal, location and typing are not
    /// server-authority.
    /// </summary>
    public static bool IsServerAuthority(string payloadType) => payloadType is "application/vnd.lorrirex.receipt+json" or "application/vnd.lorrirex.read+json" or "application/vnd.lorrirex.send-failure+json" or "application/vnd.lorrirex.presence+json" or "application/vnd.lorrirex.conversation+json";
    /// <summary>
    /// Delete, edit and reaction count as control but not ephemeral.
    /// </summary>
    public static bool IsControl(string payloadType) => IsEphemeral(payloadType) || payloadType is "application/vnd.lorrirex.delete+json" or "application/vnd.lorrirex.edit+json" or "application/vnd.lorrirex.reaction+json";
}
