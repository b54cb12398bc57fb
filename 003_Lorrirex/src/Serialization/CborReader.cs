/*
 * Reads definite-length CBOR from an in-memory buffer with a single forward cursor, so calls must
 * follow the exact order of the encoded items. Each public read decodes one head through ReadHead
 * and checks its major type. It throws CborException on a type mismatch, on truncated data, or
 * when a declared length exceeds the bytes that remain. Reading a map yields only its pair count;
 * the caller then reads or skips each key and value itself.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Text;

namespace Lorrirex.Serialization;

public sealed class CborReader
{
    private const byte MajorUnsigned = 0;
    private const byte MajorNegative = 1;
    private const byte MajorByteString = 2;
    private const byte MajorTextString = 3;
    private const byte MajorArray = 4;
    private const byte MajorMap = 5;
    private const byte MajorTag = 6;
    private const byte MajorSimple = 7;

    /// <summary>
    /// SkipValue accepts items nested up to 32 levels below the value it starts on and throws at
    /// the 33rd level, which bounds recursion on deeply nested input.
    /// </summary>
    public const int MaxNestingDepth = 32;

    private readonly ReadOnlyMemory<byte> _data;
    /// <summary>
    /// Offset of the next unread byte. It only moves forward, and every read checks it against
    /// _data.Length before touching the buffer.
    /// </summary>
    private int _position;

    public CborReader(ReadOnlyMemory<byte> data)
    {
        _data = data;
    }

    private ReadOnlySpan<byte> Span => _data.Span;

    public ulong ReadUInt64()
    {
        var (major, value) = ReadHead();
        if (major != MajorUnsigned) throw TypeMismatch("unsigned integer", major);
        return value;
    }

    /// <summary>
    /// Maps both CBOR integer majors onto long. A negative head n encodes -1 - n, so n = 0 gives -1
    /// and n = long.MaxValue gives long.MinValue; any larger n cannot fit and throws.
    /// </summary>
    public long ReadInt64()
    {
        var (major, value) = ReadHead();
        if (major == MajorUnsigned)
        {
            if (value > long.MaxValue) throw new CborException("Unsigned integer is too large for Int64.");
            return (long)value;
        }
        if (major == MajorNegative)
        {
            if (value > long.MaxValue) throw new CborException("Negative integer is too large for Int64.");
            return -1L - (long)value;
        }
        throw TypeMismatch("integer", major);
    }

    public byte[] ReadByteString()
    {
        var (major, length) = ReadHead();
        if (major != MajorByteString) throw TypeMismatch("byte string", major);
        // ToArray copies the bytes, so the returned array does not alias the input buffer.
        return ReadBytesSpan(length).ToArray();
    }

    public string ReadTextString()
    {
        var (major, length) = ReadHead();
        if (major != MajorTextString) throw TypeMismatch("text string", major);
        // Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of throwing.
        return Encoding.UTF8.GetString(ReadBytesSpan(length));
    }

    public int ReadMapHeader()
    {
        var (major, count) = ReadHead();
        if (major != MajorMap) throw TypeMismatch("map", major);
        // The count is in pairs, not items: a two-entry map needs four further reads.
        return ToCollectionCount(count);
    }

    public void SkipValue() => SkipValue(0);

    private void SkipValue(int depth)
    {
        if (depth > MaxNestingDepth)
            throw new CborException($"CBOR nesting exceeds the supported depth of {MaxNestingDepth}.");
        var (major, value) = ReadHead();
        switch (major)
        {
            // Integers and simple values are complete once ReadHead returns, because ReadHead has
            // already consumed any 1–8 byte argument.
            case MajorUnsigned:
            case MajorNegative:
            case MajorSimple:
                return;
            case MajorByteString:
            case MajorTextString:
                SkipBytes(value);
                return;
            case MajorArray:
                var arrayCount = ToCollectionCount(value);
                for (var i = 0; i < arrayCount; i++) SkipValue(depth + 1);
                return;
            case MajorMap:
                var mapCount = ToCollectionCount(value);
                // Each map entry is two values, a key followed by its value.
                for (var i = 0; i < mapCount; i++) { SkipValue(depth + 1); SkipValue(depth + 1); }
                return;
            // A tag head is followed by exactly one tagged value, which is skipped one level
            // deeper.
            case MajorTag:
                SkipValue(depth + 1);
                return;
            default:
                throw new CborException($"Unsupported CBOR major type {major}.");
        }
    }

    /// <summary>
    /// The first byte splits into a 3-bit major type and a 5-bit argument. Arguments 0–23 are the
    /// value itself, and 24–27 announce 1, 2, 4 or 8 following big-endian bytes. For example, 0x19
    /// 0x01 0xF4 is major 0, argument 25, value 500, while 0xA3 is a map (major 5) with 3 pairs.
    /// </summary>
    private (byte Major, ulong Value) ReadHead()
    {
        var first = ReadByteInternal();
        var major = (byte)(first >> 5);
        var additional = (byte)(first & 0x1F);
        ulong value;
        if (additional < 24) value = additional;
        else if (additional == 24) value = ReadByteInternal();
        else if (additional == 25) value = ReadUInt16();
        else if (additional == 26) value = ReadUInt32();
        else if (additional == 27) value = ReadUInt64Raw();
        else throw new CborException("Reserved or indefinite-length CBOR additional information is not supported.");
        return (major, value);
    }

    private ReadOnlySpan<byte> ReadBytesSpan(ulong length)
    {
        // The comparison is done in ulong so a 64-bit length cannot wrap, and passing it
        // guarantees that the int cast below is lossless.
        if (length > (ulong)(_data.Length - _position))
            throw new CborException("Unexpected end of CBOR data while reading a string or byte string.");
        var count = (int)length;
        var slice = Span.Slice(_position, count);
        _position += count;
        return slice;
    }

    private void SkipBytes(ulong length)
    {
        // Uses the same ulong bound as ReadBytesSpan, so the cursor can never pass the end of the
        // data.
        if (length > (ulong)(_data.Length - _position))
            throw new CborException("Unexpected end of CBOR data while skipping a string or byte string.");
        _position += (int)length;
    }

    private int ToCollectionCount(ulong count)
    {
        // Every encoded element needs at least one byte. This rejects a forged
        // count before enumerable code can reserve an attacker-chosen size.
        if (count > (ulong)(_data.Length - _position))
            throw new CborException("CBOR array or map length exceeds the remaining data.");
        return (int)count;
    }

    private byte ReadByteInternal()
    {
        if (_position >= _data.Length) throw new CborException("Unexpected end of CBOR data.");
        return Span[_position++];
    }

    /// <summary>
    /// Multi-byte head arguments are big-endian, as CBOR requires.
    /// </summary>
    private ushort ReadUInt16()
    {
        EnsureAvailable(2);
        var value = BinaryPrimitives.ReadUInt16BigEndian(Span.Slice(_position, 2));
        _position += 2;
        return value;
    }

    private uint ReadUInt32()
    {
        EnsureAvailable(4);
        var value = BinaryPrimitives.ReadUInt32BigEndian(Span.Slice(_position, 4));
        _position += 4;
        return value;
    }

    private ulong ReadUInt64Raw()
    {
        EnsureAvailable(8);
        var value = BinaryPrimitives.ReadUInt64BigEndian(Span.Slice(_position, 8));
        _position += 8;
        return value;
    }

    private void EnsureAvailable(int count)
    {
        if (_data.Length - _position < count) throw new CborException("Unexpected end of CBOR data.");
    }

    private static CborException TypeMismatch(string expected, byte actualMajor)
        => new($"Expected a CBOR {expected} but found major type {actualMajor}.");
}
