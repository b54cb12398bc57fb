using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Lorrirex;

/// <summary>
/// Wire helpers for the byte-neutral BLE mesh transport: deriving a frame id and splitting an
/// encoded envelope into packets that each fit the radio's <see cref="IBleMeshRadio.MaxPacketBytes"/>.
/// </summary>
/// <remarks>
/// A fragment packet is a fixed 24-byte header followed by the payload slice:
/// <code>
/// 0      magic 0xBF
/// 1      format version (1)
/// 2      ttl                       (hops the frame may still travel)
/// 3      reserved                  (0)
/// 4..19  frame id                  (16 bytes, Guid, little-endian fields)
/// 20..21 fragment index            (uint16 LE)
/// 22..23 fragment count            (uint16 LE)
/// </code>
/// </remarks>
public static class BleMeshFraming
{
    /// <summary>Marks every mesh frame so foreign traffic from other apps is ignored.</summary>
    public const byte Magic = 0xBF;

    /// <summary>Wire format version this build understands.</summary>
    public const byte Version = 1;

    /// <summary>Size of the fragment header preceding every payload slice.</summary>
    public const int HeaderBytes = 24;

    /// <summary>
    /// Smallest packet size the transport accepts: the header plus 40 payload bytes.
    /// </summary>
    public const int MinimumPacketBytes = HeaderBytes + 40;

    /// <summary>
    /// Byte 2 of the header; both the fragmenter and the relay copy address the ttl through this
    /// one offset.
    /// </summary>
    private const int TtlOffset = 2;

    /// <summary>
    /// Derives a stable 16-byte frame id from a message id, so every relay of one logical
    /// message lands in the same reassembly bucket. Guid-shaped strings keep their own bytes.
    /// </summary>
    public static Guid DeriveFrameId(string messageId)
    {
        // Null, empty and whitespace ids are rejected, so no frame id is ever derived from an
        // empty string.
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);

        // A Guid-shaped message id is used as is, so a sender and a relay that both derive the id
        // from the same string agree on it.
        if (Guid.TryParse(messageId, out var parsed))
        {
            return parsed;
        }

        // Other ids are hashed and the first 16 of the 32 SHA-256 bytes become the Guid, so equal
        // strings always give equal frame ids.
        Span<byte> digest = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(messageId), digest);
        return new Guid(digest[..16]);
    }

    /// <summary>
    /// Splits an encoded envelope into self-contained packets no larger than
    /// <paramref name="maxPacketBytes"/>, all stamped with the same frame id and ttl.
    /// </summary>
    public static List<byte[]> Fragment(Guid frameId, byte ttl, ReadOnlySpan<byte> payload, int maxPacketBytes)
    {
        // Below the minimum, a packet could carry fewer than 40 payload bytes, which would inflate
        // the fragment count the reassembler must accept.
        if (maxPacketBytes < MinimumPacketBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxPacketBytes),
                maxPacketBytes,
                $"BLE mesh packets need at least {MinimumPacketBytes} bytes.");
        }

        // An empty payload would give zero fragments, and TryParse rejects a count of zero, so
        // receivers could never rebuild the frame.
        if (payload.IsEmpty)
        {
            throw new ArgumentException("Frame payload is required.", nameof(payload));
        }

        // Ceiling division, e.g. 244-byte packets leave 220-byte slices, so a 1000-byte payload
        // needs (1000 + 219) / 220 = 5 fragments.
        var sliceBytes = maxPacketBytes - HeaderBytes;
        var count = (payload.Length + sliceBytes - 1) / sliceBytes;
        // Index and count are written as uint16, so a larger count would wrap and corrupt the
        // header.
        if (count > ushort.MaxValue)
        {
            throw new ArgumentException(
                $"Payload of {payload.Length} bytes needs {count} fragments; the frame format allows {ushort.MaxValue}.",
                nameof(payload));
        }

        var packets = new List<byte[]>(count);
        Span<byte> frameIdBytes = stackalloc byte[16];
        // This is written once and copied into every packet, so all fragments share the same 16 id
        // bytes.
        frameId.TryWriteBytes(frameIdBytes);

        for (var index = 0; index < count; index++)
        {
            // Only the last slice can be shorter; in the 1000-byte example it holds 1000 - 4 * 220
            // = 120 bytes.
            var slice = payload.Slice(index * sliceBytes, Math.Min(sliceBytes, payload.Length - (index * sliceBytes)));
            var packet = new byte[HeaderBytes + slice.Length];
            packet[0] = Magic;
            packet[1] = Version;
            packet[TtlOffset] = ttl;
            // The reserved byte is set explicitly, because relay and dedup compare raw packet
            // bytes.
            packet[3] = 0;
            frameIdBytes.CopyTo(packet.AsSpan(4, 16));
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(20, 2), (ushort)index);
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(22, 2), (ushort)count);
            slice.CopyTo(packet.AsSpan(HeaderBytes));
            packets.Add(packet);
        }

        return packets;
    }

    /// <summary>
    /// Parses a received packet into its header and payload slice. Returns false for anything
    /// that is not a well-formed fragment of this build's format.
    /// </summary>
    public static bool TryParse(byte[] packet, out BleMeshFragment fragment)
    {
        fragment = default;
        // At least one payload byte is required after the header. Another magic or version is
        // treated as foreign traffic, not as an error.
        if (packet is null || packet.Length <= HeaderBytes || packet[0] != Magic || packet[1] != Version)
        {
            return false;
        }

        var frameId = new Guid(packet.AsSpan(4, 16));
        var index = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(20, 2));
        var count = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(22, 2));
        // Count zero, or an index outside 0..count-1, would let a malformed packet address a part
        // that does not exist in the reassembler.
        if (count == 0 || index >= count)
        {
            return false;
        }

        // The payload is a view over the caller's array, not a copy; the reassembler copies what
        // it keeps.
        fragment = new BleMeshFragment(frameId, packet[TtlOffset], index, count, packet.AsMemory(HeaderBytes));
        return true;
    }

    /// <summary>
    /// Returns a copy of <paramref name="packet"/> with its ttl reduced by one, for mesh relay.
    /// </summary>
    public static byte[] WithDecrementedTtl(byte[] packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        // A ttl of zero means no hop left. Callers relay only when the ttl is greater than zero
        // and treat this exception as "do not relay".
        if (packet.Length <= TtlOffset || packet[TtlOffset] == 0)
        {
            throw new InvalidOperationException("Packet has no ttl left to decrement.");
        }

        // A copy is made so the received packet, which may still be referenced for dedup or
        // reassembly, keeps its original ttl.
        var copy = new byte[packet.Length];
        packet.CopyTo(copy, 0);
        copy[TtlOffset]--;
        return copy;
    }
}
