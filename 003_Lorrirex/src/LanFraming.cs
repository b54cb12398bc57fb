using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Lorrirex;

/// <summary>
/// The datagram grammar shared by the LAN presence beacon and the LAN stream —
/// kept out of <c>LanMessageTransport</c> so a consumer can parse beacons, and
/// so the framing can be pinned by exact bytes in a test.
/// <para>
/// The names are framing identifiers, not a product surface: renaming a magic
/// would orphan every listener still speaking the old value.
/// </para>
/// </summary>
public static class LanFraming
{
    /// <summary>Per-stream handshake magic.</summary>
    public static ReadOnlySpan<byte> StreamMagic => "BIFRLAN1"u8;

    /// <summary>Standalone (non-connected) presence datagram magic.</summary>
    public static ReadOnlySpan<byte> BeaconMagic => "BIFRLANB"u8;

    /// <summary>
    /// Largest beacon datagram accepted; the cap bounds reads so a hostile
    /// datagram cannot pin memory.
    /// </summary>
    public const int MaxBeaconBytes = 1024;

    /// <summary>The 4-byte length prefix's width.</summary>
    private const int LengthPrefixBytes = sizeof(int);

    /// <summary>
    /// Serialization for the beacon payload, using the web defaults.
    /// </summary>
    private static readonly JsonSerializerOptions BeaconJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The canonical signing bytes for a beacon (<see cref="LanBeacon.Signature"/>
    /// excluded, so these bytes are the same before and after signing and can be
    /// re-derived from the parsed beacon by a verifier).
    /// </summary>
    /// <remarks>
    /// A version line, then one <c>length:value\n</c> line per field (device id,
    /// user id, port, timestamp). The character-length prefix keeps the encoding
    /// unambiguous whatever the field content, without reserving any separator
    /// character. A missing timestamp is written as <c>0</c>.
    /// </remarks>
    public static byte[] BeaconSigningBytes(LanBeacon beacon)
    {
        ArgumentNullException.ThrowIfNull(beacon);
        // The version line is part of the signed bytes, so changing it invalidates every existing
        // signature.
        StringBuilder builder = new StringBuilder(128)
            .Append("lorrirex-lan-beacon/1\n");
        string[] fields =
        [
            beacon.DeviceId,
            beacon.UserId ?? string.Empty,
            beacon.Port.ToString(CultureInfo.InvariantCulture),
            beacon.Timestamp.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)
        ];
        foreach (string field in fields)
        {
            // Length counts UTF-16 chars, not bytes; device id "ab" writes "2:ab\n".
            builder.Append(field.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(field).Append('\n');
        }

        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    /// <summary>Serializes a presence beacon to its magic-prefixed datagram form.</summary>
    public static byte[] EncodeBeacon(LanBeacon beacon)
    {
        ArgumentNullException.ThrowIfNull(beacon);
        // Web defaults use camelCase property names; the Signature travels inside the JSON.
        byte[] jsonBytes = JsonSerializer.SerializeToUtf8Bytes(beacon, BeaconJsonOptions);
        byte[] datagram = new byte[BeaconMagic.Length + jsonBytes.Length];
        BeaconMagic.CopyTo(datagram);
        jsonBytes.CopyTo(datagram.AsSpan(BeaconMagic.Length));
        return datagram;
    }

    /// <summary>
    /// Parses a presence beacon out of a received datagram — the magic, the JSON
    /// payload, and the minimal sanity every consumer would otherwise
    /// re-implement (non-empty device id, port in range). Returns false for a
    /// datagram that isn't one, rather than throwing: beacons arrive unverified
    /// and attacker-chosen, and a malformed one must not raise on the UDP
    /// receive path.
    /// </summary>
    public static bool TryParseBeacon(ReadOnlySpan<byte> datagram, out LanBeacon? beacon)
    {
        beacon = null;
        // At least one byte must follow the magic, and the whole datagram, magic included, must
        // fit in 1024 bytes.
        if (datagram.Length <= BeaconMagic.Length ||
            datagram.Length > MaxBeaconBytes ||
            !datagram[..BeaconMagic.Length].SequenceEqual(BeaconMagic))
        {
            return false;
        }

        try
        {
            LanBeacon? parsed = JsonSerializer.Deserialize<LanBeacon>(datagram[BeaconMagic.Length..], BeaconJsonOptions);
            // Only shape is checked here; a parsed beacon is still unverified and needs the
            // signature check.
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.DeviceId) || parsed.Port is <= 0 or > 65535)
            {
                return false;
            }

            beacon = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes one frame — a big-endian <c>int32</c> length prefix, then the
    /// payload verbatim. The prefix names the payload's exact byte length, so the
    /// framing knows where the message ends without scanning it.
    /// </summary>
    public static async ValueTask WriteFrameAsync(
        Stream stream,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken = default)
    {
        byte[] prefix = new byte[LengthPrefixBytes];
        // Length is written big-endian; a 300-byte payload gets the prefix 00 00 01 2C.
        BinaryPrimitives.WriteInt32BigEndian(prefix, payload.Length);
        await stream.WriteAsync(prefix, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        // Flushing per frame pushes each message out promptly instead of leaving it in a buffer.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one frame's payload, or <c>null</c> when the stream ended cleanly on
    /// a frame boundary. Throws <see cref="InvalidDataException"/> on a length
    /// outside <c>(0, maxFrameBytes]</c> or a stream that ends inside a frame — a
    /// peer that cannot keep the binary grammar must not get to feed the opaque
    /// handler.
    /// </summary>
    public static async ValueTask<byte[]?> ReadFrameAsync(
        Stream stream,
        int maxFrameBytes,
        CancellationToken cancellationToken = default)
    {
        byte[] prefix = new byte[LengthPrefixBytes];
        // Null is returned only when the prefix cannot be fully read, and that also covers an end
        // partway through the prefix.
        if (!await TryReadExactAsync(stream, prefix, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        int length = BinaryPrimitives.ReadInt32BigEndian(prefix);
        // Zero-length frames are rejected, so an empty payload can be written but cannot be read
        // back.
        if (length <= 0 || length > maxFrameBytes)
        {
            throw new InvalidDataException($"Frame length {length} is outside (0, {maxFrameBytes}].");
        }

        // The cap is checked before allocating, so a hostile prefix cannot force a huge buffer.
        byte[] payload = new byte[length];
        if (!await TryReadExactAsync(stream, payload, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException("Stream ended mid-frame.");
        }

        return payload;
    }

    /// <summary>
    /// Reads the stream handshake magic a connection sends first. False for
    /// anything else, which the caller treats as a hostile or broken connection.
    /// </summary>
    public static async ValueTask<bool> TryReadStreamMagicAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        byte[] buffer = new byte[StreamMagic.Length];
        if (!await TryReadExactAsync(stream, buffer, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        // A short read and a wrong magic both return false.
        return buffer.AsSpan().SequenceEqual(StreamMagic);
    }

    private static async ValueTask<bool> TryReadExactAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            // ReadAsync can return fewer bytes than asked, so reading loops until the buffer
            // fills; 0 means end of stream.
            int bytesRead = await stream.ReadAsync(buffer[read..], cancellationToken).ConfigureAwait(false);
            if (bytesRead == 0)
            {
                return false;
            }

            read += bytesRead;
        }

        return true;
    }

}
