namespace Lorrirex;

using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Builds the exact bytes over which a message is signed. Every implementation must reproduce them
/// byte-for-byte.
/// </summary>
internal static class EnvelopeCanonicalizer
{
    /// <summary>The value of the <c>lorrirex.signature.alg</c> header for the v1 scheme.</summary>
    internal const string AlgorithmV1 = "ES256";
    /// <summary>The value of the <c>lorrirex.signature.alg</c> header for the v2 (length-prefixed) scheme.</summary>
    internal const string AlgorithmV2 = "ES256;canon=2";

    /// <summary>
    /// The domain line is the first thing signed under v2, so a v2 signature cannot match bytes
    /// built for any other purpose.
    /// </summary>
    private const string V2Domain = "lorrirex-envelope-signature/2";

    /// <summary>
    /// Builds the signed bytes for an inbound envelope, dispatching on its <c>lorrirex.signature.alg</c>
    /// header so a v2 signature is verified with the v2 builder. Anything that is not a positively
    /// identified v2 signature is built as v1.
    /// </summary>
    /// <remarks>
    /// The dispatch is "v2 or v1", deliberately not "v2 or fail", so signatures from peers that send no
    /// algorithm header still verify.
    /// </remarks>
    /// <param name="envelope">The envelope to canonicalise.</param>
    internal static byte[] BuildForVerification(MessageEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // The header is compared ordinally and must equal AlgorithmV2 exactly; any other value, or
        // none, falls back to v1.
        return envelope.Headers.TryGetValue(LorrirexHeaders.SignatureAlg, out string? alg)
               && string.Equals(alg, AlgorithmV2, StringComparison.Ordinal)
            ? BuildV2(envelope)
            : BuildV1(envelope);
    }

    /// <summary>
    /// The v1 scheme: <c>MessageId</c>, <c>ConversationId</c>, <c>Sender.Key</c>, <c>CreatedAt</c> UTC ticks,
    /// <c>PayloadType</c> and the payload's SHA-256 hex, joined with LF (0x0A). The payload is represented by
    /// its hash rather than signed directly.
    /// </summary>
    internal static byte[] BuildV1(MessageEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        const char FieldSeparator = '\n';
        ReadOnlySpan<string> fields =
        [
            envelope.MessageId,
            envelope.ConversationId,
            envelope.Sender.Key,
            envelope.CreatedAt.UtcDateTime.Ticks.ToString(CultureInfo.InvariantCulture),
            envelope.PayloadType,
            PayloadHash(envelope),
        ];
        // V1 fields may themselves contain LF, so different envelopes can join to the same bytes,
        // for example MessageId "a\nb" with ConversationId "c" and MessageId "a" with
        // ConversationId "b\nc".
        string content = string.Join(FieldSeparator, fields);
        return Encoding.UTF8.GetBytes(content);
    }

    /// <summary>
    /// The v2 scheme: a domain line, then every field emitted as <c>&lt;decimal length&gt;:&lt;value&gt;&lt;LF&gt;</c>
    /// with no separator character. Because each field declares its own length, no concatenation of
    /// fields reproduces another field's bytes and the values need no escaping. An absent optional value is
    /// emitted as a single <c>-</c> line; an empty string is a value: <c>0:</c>, LF.
    /// </summary>
    /// <remarks>
    /// Fields in order: <c>MessageId</c>, <c>ConversationId</c>, <c>Sender.Key</c>, <c>CreatedAt</c> UTC ticks,
    /// <c>PayloadType</c>, the payload SHA-256 hex, the recipient kind as a decimal, <c>Recipient.Id</c>,
    /// <c>PreviousMessageId</c> and <c>TimeToLive</c> ticks.
    /// </remarks>
    /// <param name="envelope">The envelope to canonicalise.</param>
    internal static byte[] BuildV2(MessageEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        StringBuilder builder = new(256);
        builder.Append(V2Domain).Append('\n');
        Append(builder, envelope.MessageId);
        Append(builder, envelope.ConversationId);
        Append(builder, envelope.Sender.Key);
        // Ticks are taken from the UTC value, so the same instant gives the same digits whatever
        // offset CreatedAt carries.
        Append(builder, envelope.CreatedAt.UtcDateTime.Ticks.ToString(CultureInfo.InvariantCulture));
        Append(builder, envelope.PayloadType);
        Append(builder, PayloadHash(envelope));
        // The recipient kind is signed by its numeric enum value, so reordering or renumbering
        // EndpointKind values would break existing v2 signatures.
        Append(builder, ((int)envelope.Recipient.Kind).ToString(CultureInfo.InvariantCulture));
        Append(builder, envelope.Recipient.Id);
        AppendOptional(builder, envelope.PreviousMessageId);
        AppendOptional(builder, envelope.TimeToLive?.Ticks.ToString(CultureInfo.InvariantCulture));
        // Length prefixes count UTF-16 chars, not UTF-8 bytes: "é" is written as "1:é" but takes
        // two bytes. Other implementations must count the same way.
        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    /// <summary>
    /// Convert.ToHexString gives uppercase hex; lowercase would produce different signed bytes.
    /// </summary>
    private static string PayloadHash(MessageEnvelope envelope) =>
        Convert.ToHexString(SHA256.HashData(envelope.Payload));

    private static void Append(StringBuilder builder, string value) =>
        builder.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value).Append('\n');

    private static void AppendOptional(StringBuilder builder, string? value)
    {
        if (value is null)
        {
            // A null optional is written as "-" with no length prefix, so it never looks like a
            // present value: an empty string is "0:" and a literal "-" is "1:-".
            builder.Append("-\n");
            return;
        }

        Append(builder, value);
    }
}
