/*
 * Sorts payload type strings into overlapping categories by matching them against constant values.
 * A type outside every listed constant, including null, makes all three checks return false.
 */
using System.Text.Json;

namespace Lorrirex;

public static class LorrirexControlPayloads
{
    public static bool IsEphemeral(string payloadType) => payloadType is LorrirexPayloadTypes.RtcSignal or LorrirexPayloadTypes.Receipt or LorrirexPayloadTypes.Presence or LorrirexPayloadTypes.Location or LorrirexPayloadTypes.Typing or LorrirexPayloadTypes.Read or LorrirexPayloadTypes.SendFailure or LorrirexPayloadTypes.ConversationChanged or LorrirexPayloadTypes.ContactChanged;
    /// <summary>
    /// Every server-authority type is also in the ephemeral set, so anything that passes here also
    /// passes IsControl.
    /// </summary>
    public static bool IsServerAuthority(string payloadType) => payloadType is LorrirexPayloadTypes.Receipt or LorrirexPayloadTypes.Read or LorrirexPayloadTypes.SendFailure or LorrirexPayloadTypes.Presence or LorrirexPayloadTypes.ConversationChanged;
    public static bool IsControl(string payloadType) => IsEphemeral(payloadType) || payloadType is LorrirexPayloadTypes.Delete or LorrirexPayloadTypes.Edit or LorrirexPayloadTypes.Reaction;
}
