/*
 * Converts message envelopes to and from the compact integer-keyed CBOR layout described on the
 * class, using CborWriter for output and CborReader for input. Encoding writes keys in ascending
 * order and emits optional keys only when they are set, so the map header count must match
 * exactly. Decoding accepts keys in any order, skips unknown keys and fills defaults for absent
 * optional fields. It then builds the envelope through MessageEnvelope.Create and overlays the
 * decoded id, timestamp, hop count and signature.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrirex.Serialization;

/// <summary>
/// Encodes MessageEnvelope as CBOR with compact integer keys.
/// Integers use major types 0/1. Strings and byte strings use the
/// CBOR byte-length prefix. Maps are keyed as follows:
///
/// Envelope: 15 fields, keys 0 through 14
///   0 MessageId: string
///   1 ConversationId: string
///   2 Sender: EndpointAddress map
///   3 Recipient: MessageRecipient map
///   4 CreatedAt: int64 UTC ticks
///   5 TimeToLive: optional int64 Ticks
///   6 HopCount: int32
///   7 MaxHops: int32
///   8 Priority: int32
///   9 PayloadType: string
///   10 Payload: byte string
///   11 PayloadEncoding: int32
///   12 Signature: optional string
///   13 PreviousMessageId: optional string
///   14 Headers: string map
///
/// EndpointAddress: 0 Id, 1 Kind, optional 2 DisplayName
/// MessageRecipient: 0 Kind and 1 Id
/// Headers: deterministic string map ordered by ordinal key
/// </summary>
public sealed class CborEnvelopeCodec
{
    /// <summary>
    /// Bounds checked on key 4 when decoding; a tick count outside them could not form a
    /// DateTimeOffset.
    /// </summary>
    private static readonly long MinUtcTicks = DateTimeOffset.MinValue.UtcTicks;
    private static readonly long MaxUtcTicks = DateTimeOffset.MaxValue.UtcTicks;
    /// <summary>
    /// Shared empty header map returned when a decoded envelope has no headers, so no dictionary is
    /// allocated for it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyHeaders = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// The codec holds only static read-only state, so one shared instance can serve every caller;
    /// each call creates its own reader or writer.
    /// </summary>
    public static CborEnvelopeCodec Instance { get; } = new CborEnvelopeCodec();

    public byte[] EncodeEnvelope(MessageEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        var writer = new CborWriter();
        WriteEnvelope(writer, envelope);
        return writer.ToArray();
    }

    public MessageEnvelope DecodeEnvelope(ReadOnlySpan<byte> data)
    {
        // The reader stores a ReadOnlyMemory, and a span cannot be kept that way, so the input
        // bytes are copied into an array first.
        var reader = new CborReader(data.ToArray());
        // An ArgumentException raised while reading or building the envelope is rethrown as a
        // CborException with the same message; CborExceptions from the reader pass through
        // unchanged.
        try
        {
            return ReadEnvelope(reader);
        }
        catch (ArgumentException exception)
        {
            throw new CborException($"Envelope is invalid: {exception.Message}");
        }
    }

    private static void WriteEnvelope(CborWriter writer, MessageEnvelope envelope)
    {
        // Twelve keys are always written (0–4, 6–11 and 14), and each optional field that is
        // present adds one, so a full envelope has 15. This count must equal the pairs written
        // below or the map is malformed.
        var length = 12;
        if (envelope.TimeToLive.HasValue) length++;
        if (envelope.Signature is not null) length++;
        if (envelope.PreviousMessageId is not null) length++;

        writer.WriteMapHeader(length);
        writer.WriteUInt64(0); writer.WriteTextString(envelope.MessageId);
        writer.WriteUInt64(1); writer.WriteTextString(envelope.ConversationId);
        writer.WriteUInt64(2); WriteEndpoint(writer, envelope.Sender);
        writer.WriteUInt64(3); WriteRecipient(writer, envelope.Recipient);
        // Only the UTC instant is stored and the offset is dropped: 10:00 at +02:00 decodes as
        // 08:00 at +00:00.
        writer.WriteUInt64(4); writer.WriteInt64(envelope.CreatedAt.UtcTicks);
        // The lifetime travels as a tick count, and the decoder rejects negative values.
        if (envelope.TimeToLive.HasValue) { writer.WriteUInt64(5); writer.WriteInt64(envelope.TimeToLive.Value.Ticks); }
        writer.WriteUInt64(6); writer.WriteInt64(envelope.HopCount);
        writer.WriteUInt64(7); writer.WriteInt64(envelope.MaxHops);
        // Enum fields are written as their int values.
        writer.WriteUInt64(8); writer.WriteInt64((int)envelope.Priority);
        writer.WriteUInt64(9); writer.WriteTextString(envelope.PayloadType);
        writer.WriteUInt64(10); writer.WriteByteString(envelope.Payload);
        writer.WriteUInt64(11); writer.WriteInt64((int)envelope.PayloadEncoding);
        if (envelope.Signature is not null) { writer.WriteUInt64(12); writer.WriteTextString(envelope.Signature); }
        if (envelope.PreviousMessageId is not null) { writer.WriteUInt64(13); writer.WriteTextString(envelope.PreviousMessageId); }
        // Headers are always written, even when empty, in which case they become the single byte
        // 0xA0.
        writer.WriteUInt64(14); WriteHeaders(writer, envelope.Headers);
    }

    private static MessageEnvelope ReadEnvelope(CborReader reader)
    {
        // Keys may arrive in any order and may repeat; a later duplicate overwrites the earlier
        // value.
        var length = reader.ReadMapHeader();
        // Required strings start null so that their absence can be detected after the loop.
        string? messageId = null, conversationId = null, type = null, signature = null, previous = null;
        EndpointAddress? sender = null;
        MessageRecipient? recipient = null;
        var createdTicks = 0L;
        // A separate flag records whether key 4 was seen, because 0 ticks is a valid value and
        // cannot mark absence.
        var hasCreated = false;
        TimeSpan? ttl = null;
        var hops = 0;
        // When their keys are missing, fields keep these defaults: 8 max hops, 0 hops, Normal
        // priority, an empty payload, binary encoding and no headers.
        var maxHops = 8;
        var priority = MessagePriority.Normal;
        var payload = Array.Empty<byte>();
        var encoding = PayloadEncoding.Binary;
        var headers = EmptyHeaders;

        for (var i = 0; i < length; i++)
        {
            // Keys must be unsigned integers; a text or negative key throws from ReadUInt64.
            var key = reader.ReadUInt64();
            switch (key)
            {
                case 0: messageId = reader.ReadTextString(); break;
                case 1: conversationId = reader.ReadTextString(); break;
                case 2: sender = ReadEndpoint(reader); break;
                case 3: recipient = ReadRecipient(reader); break;
                case 4: createdTicks = ReadRange(reader, MinUtcTicks, MaxUtcTicks, nameof(MessageEnvelope.CreatedAt)); hasCreated = true; break;
                // The lower bound of 0 rejects a negative lifetime.
                case 5: ttl = TimeSpan.FromTicks(ReadRange(reader, 0, TimeSpan.MaxValue.Ticks, nameof(MessageEnvelope.TimeToLive))); break;
                // Hop fields are limited to 0..int.MaxValue, so the int cast can neither wrap nor
                // go negative.
                case 6: hops = (int)ReadRange(reader, 0, int.MaxValue, nameof(MessageEnvelope.HopCount)); break;
                case 7: maxHops = (int)ReadRange(reader, 0, int.MaxValue, nameof(MessageEnvelope.MaxHops)); break;
                // Priority is only bounded to the int range, so the cast is lossless and any int
                // value is accepted.
                case 8: priority = (MessagePriority)ReadRange(reader, int.MinValue, int.MaxValue, nameof(MessageEnvelope.Priority)); break;
                case 9: type = reader.ReadTextString(); break;
                case 10: payload = reader.ReadByteString(); break;
                case 11: encoding = (PayloadEncoding)ReadRange(reader, int.MinValue, int.MaxValue, nameof(MessageEnvelope.PayloadEncoding)); break;
                case 12: signature = reader.ReadTextString(); break;
                case 13: previous = reader.ReadTextString(); break;
                case 14: headers = ReadHeaders(reader); break;
                // Unknown keys are skipped whole, including any nested maps or arrays, rather than
                // rejected.
                default: reader.SkipValue(); break;
            }
        }
        // Only id, conversation, sender, recipient and payload type are required; every other
        // field falls back to its default.
        if (messageId is null) throw new CborException("Envelope is missing required key 0 (MessageId).");
        if (conversationId is null) throw new CborException("Envelope is missing required key 1 (ConversationId).");
        if (sender is null) throw new CborException("Envelope is missing required key 2 (Sender).");
        if (recipient is null) throw new CborException("Envelope is missing required key 3 (Recipient).");
        if (type is null) throw new CborException("Envelope is missing required key 9 (PayloadType).");
        // Create receives the decoded fields. The with-expression then overlays the four values
        // not passed to it: id, timestamp, hop count and signature.
        var envelope = MessageEnvelope.Create(
            conversationId, sender, recipient, type, payload, priority, ttl, encoding, headers, previous, maxHops);
        // Without key 4, the CreatedAt assigned by Create is kept.
        return envelope with
        {
            MessageId = messageId,
            CreatedAt = hasCreated ? new DateTimeOffset(createdTicks, TimeSpan.Zero) : envelope.CreatedAt,
            HopCount = hops,
            Signature = signature,
        };
    }

    private static void WriteEndpoint(CborWriter writer, EndpointAddress endpoint)
    {
        // DisplayName is optional, so the endpoint map has either 2 or 3 entries.
        var length = endpoint.DisplayName is not null ? 3 : 2;
        writer.WriteMapHeader(length);
        writer.WriteUInt64(0); writer.WriteTextString(endpoint.Id);
        writer.WriteUInt64(1); writer.WriteInt64((int)endpoint.Kind);
        if (endpoint.DisplayName is not null) { writer.WriteUInt64(2); writer.WriteTextString(endpoint.DisplayName); }
    }

    private static EndpointAddress ReadEndpoint(CborReader reader)
    {
        var length = reader.ReadMapHeader();
        string? id = null;
        // A missing kind defaults to User; only Id is required.
        var kind = EndpointKind.User;
        string? display = null;
        for (var i = 0; i < length; i++)
        {
            var key = reader.ReadUInt64();
            switch (key)
            {
                case 0: id = reader.ReadTextString(); break;
                case 1: kind = (EndpointKind)ReadRange(reader, int.MinValue, int.MaxValue, nameof(EndpointKind)); break;
                case 2: display = reader.ReadTextString(); break;
                default: reader.SkipValue(); break;
            }
        }
        if (id is null) throw new CborException("Endpoint is missing required key 0 (Id).");
        return new EndpointAddress(id, kind, display);
    }

    private static void WriteRecipient(CborWriter writer, MessageRecipient recipient)
    {
        // The recipient map always has exactly two entries: kind, then id.
        writer.WriteMapHeader(2);
        writer.WriteUInt64(0); writer.WriteInt64((int)recipient.Kind);
        writer.WriteUInt64(1); writer.WriteTextString(recipient.Id);
    }

    private static MessageRecipient ReadRecipient(CborReader reader)
    {
        var length = reader.ReadMapHeader();
        // A missing kind defaults to User; only Id is required.
        var kind = RecipientKind.User;
        string? id = null;
        for (var i = 0; i < length; i++)
        {
            var key = reader.ReadUInt64();
            switch (key)
            {
                case 0: kind = (RecipientKind)ReadRange(reader, int.MinValue, int.MaxValue, nameof(RecipientKind)); break;
                case 1: id = reader.ReadTextString(); break;
                default: reader.SkipValue(); break;
            }
        }
        if (id is null) throw new CborException("Recipient is missing required key 1 (Id).");
        return new MessageRecipient(kind, id);
    }

    // Headers are sorted so equal envelopes always produce identical CBOR bytes.
    private static void WriteHeaders(CborWriter writer, IReadOnlyDictionary<string, string> headers)
    {
        // The pair count is written first; for an empty map this header is the whole output.
        writer.WriteMapHeader(headers.Count);
        if (headers.Count == 0) return;
        var keys = new string[headers.Count];
        var index = 0;
        // Keys are copied out to an array so they can be ordered independently of the dictionary's
        // enumeration order.
        foreach (var key in headers.Keys) keys[index++] = key;
        Array.Sort(keys, StringComparer.Ordinal);
        foreach (var key in keys)
        {
            writer.WriteTextString(key);
            // Each value is looked up by its sorted key, so every pair stays matched.
            writer.WriteTextString(headers[key]);
        }
    }

    private static IReadOnlyDictionary<string, string> ReadHeaders(CborReader reader)
    {
        var count = reader.ReadMapHeader();
        // Returns the shared empty map instead of allocating a new one.
        if (count == 0) return EmptyHeaders;
        // The ordinal comparer agrees with the writer's ordinal sort, and a repeated key keeps its
        // last value.
        var values = new Dictionary<string, string>(count, StringComparer.Ordinal);
        for (var i = 0; i < count; i++)
        {
            // Header keys and values must both be text; any other major type throws.
            var key = reader.ReadTextString(); var value = reader.ReadTextString();
            values[key] = value;
        }
        return values;
    }

    /// <summary>
    /// Reads any CBOR integer and throws, naming the field, if the value lies outside [min, max].
    /// </summary>
    private static long ReadRange(CborReader reader, long min, long max, string field)
    {
        var value = reader.ReadInt64();
        if (value < min || value > max)
            throw new CborException($"Envelope field {field} value {value} is out of range.");
        return value;
    }
}
