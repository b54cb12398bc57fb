namespace Lorrirex;

/// <summary>
/// Well-known <c>lorrirex.*</c> message header names. The relay never interprets user content, and a few
/// headers form its derived index, so all of them are authenticated with the rest of the envelope.
/// </summary>
public static class LorrirexHeaders
{
    /// <summary>The kind of conversation a message belongs to (a direct-message hint the client uses).</summary>
    public const string ConversationKind = "lorrirex.conversation.kind";

    /// <summary>The original sender's user ID, stamped by the relay after verifying the device.</summary>
    public const string SenderUserId = "lorrirex.sender.user-id";

    /// <summary>The sending device ID, stamped by the relay after verifying the device.</summary>
    public const string SenderDeviceId = "lorrirex.sender.device-id";

    /// <summary>The client-specific message type name, so other clients can drop an unknown kind.</summary>
    public const string ClientMessageType = "lorrirex.client.message-type";

    /// <summary>The call session this message belongs to, for signalling and call history.</summary>
    public const string CallSessionId = "lorrirex.call.session-id";

    /// <summary>The type of an encrypted WebRTC signal carried over a call message.</summary>
    public const string RtcSignalType = "lorrirex.rtc.signal-type";

    /// <summary>Marks an ephemeral message (typing, presence) that the relay does not store.</summary>
    public const string Ephemeral = "lorrirex.ephemeral";

    /// <summary>Marks a message as deleted in a later revision.</summary>
    public const string Deleted = "lorrirex.message.deleted";

    /// <summary>The time an edit was made, carried with the revision it belongs to.</summary>
    public const string EditedAt = "lorrirex.message.edited-at";

    /// <summary>
    /// Emoji reactions on a message, as a JSON object of emoji → reactor user IDs. Reactions travel as
    /// ordinary signed message edits, so the relay applies them without interpreting them and they
    /// inherit the message's own visibility rules: nothing here is plaintext the relay did not already
    /// relay, and the relay recomputes the reactor from the authenticated device rather than trusting
    /// the claimed user.
    /// </summary>
    public const string Reactions = "lorrirex.message.reactions";

    /// <summary>The signature algorithm used for the message signing input.</summary>
    public const string SignatureAlg = "lorrirex.signature.alg";

    /// <summary>
    /// Returns <paramref name="headers"/> with every <c>lorrirex.*</c> header the client may not set dropped
    /// and the verified sender attributes stamped in. The relay calls this before signing and storing an
    /// envelope, so the sender provenance is relay-attested rather than client-controlled.
    /// </summary>
    public static IReadOnlyDictionary<string, string> StampClientHeaders(
        IReadOnlyDictionary<string, string> headers,
        string senderUserId,
        string senderDeviceId)
    {
        // A null senderUserId or senderDeviceId is not rejected here and is stored as given.
        ArgumentNullException.ThrowIfNull(headers);

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in headers)
        {
            // Non-lorrirex headers pass through; relay-owned lorrirex headers such as the sender IDs,
            // Deleted or Reactions are dropped even when the client sent them.
            if (!name.StartsWith("lorrirex.", StringComparison.Ordinal) || ClientSettable.Contains(name))
            {
                result[name] = value;
            }
        }

        // Stamped after filtering, so these values always replace anything the client claimed.
        result[SenderUserId] = senderUserId;
        result[SenderDeviceId] = senderDeviceId;
        return result;
    }

    /// <summary>The headers a client may set; the rest of <c>lorrirex.*</c> belongs to the relay.</summary>
    public static IReadOnlySet<string> ClientSettable { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        ConversationKind,
        ClientMessageType,
        CallSessionId,
        RtcSignalType,
        Ephemeral,
        SignatureAlg
    };
}
