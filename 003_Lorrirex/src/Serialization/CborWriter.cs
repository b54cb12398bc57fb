/*
 * Builds CBOR in a growable buffer, appending each item in call order. The caller must write map
 * entries as key-then-value pairs that match the count given to WriteMapHeader. Integers, strings
 * and map headers all go through WriteTypeHeader, and ToArray copies out whatever has been written
 * so far.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Lorrirex.Serialization;

/// <summary>
/// Small deterministic CBOR writer. Every value uses the shortest possible
/// head, text/byte strings are definite-length, and no optional major type
/// outside this library's envelope contract is supported.
/// </summary>
public sealed class CborWriter
{
    private const byte MajorUnsigned = 0;
    private const byte MajorNegative = 1;
    private const byte MajorByteString = 2;
    private const byte MajorTextString = 3;
    private const byte MajorMap = 5;
    private readonly ArrayBufferWriter<byte> _buffer = new();

    public byte[] ToArray() => _buffer.WrittenSpan.ToArray();

    public void WriteUInt64(ulong value)
    {
        WriteTypeHeader(MajorUnsigned, value);
    }

    /// <summary>
    /// Negative numbers are stored as -1 - value, and computing -(value + 1) keeps long.MinValue
    /// from overflowing. For example, -1 becomes major 1 with argument 0, the single byte 0x20, and
    /// -500 becomes argument 499.
    /// </summary>
    public void WriteInt64(long value)
    {
        if (value >= 0) WriteTypeHeader(MajorUnsigned, (ulong)value);
        else WriteTypeHeader(MajorNegative, (ulong)(-(value + 1)));
    }

    public void WriteByteString(ReadOnlySpan<byte> value)
    {
        WriteTypeHeader(MajorByteString, (ulong)value.Length);
        WriteRaw(value);
    }

    public void WriteTextString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The header carries the UTF-8 byte count, not the character count, so "é" is given length
        // 2.
        var byteCount = Encoding.UTF8.GetByteCount(value);
        WriteTypeHeader(MajorTextString, (ulong)byteCount);
        // An empty string is just the header byte 0x60.
        if (byteCount == 0) return;
        var span = _buffer.GetSpan(byteCount);
        Encoding.UTF8.GetBytes(value.AsSpan(), span);
        _buffer.Advance(byteCount);
    }

    public void WriteMapHeader(int count)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count), "Map count cannot be negative.");
        WriteTypeHeader(MajorMap, (ulong)count);
    }

    /// <summary>
    /// The major type occupies the top three bits of the first byte. For example, WriteUInt64(500)
    /// exceeds 255 but fits a ushort, so it emits 0x19 followed by 0x01 0xF4.
    /// </summary>
    private void WriteTypeHeader(byte majorType, ulong value)
    {
        var major = (byte)(majorType << 5);
        if (value <= 23)
        {
            var span = _buffer.GetSpan(1);
            span[0] = (byte)(major | value);
            _buffer.Advance(1);
        }
        else if (value <= byte.MaxValue)
        {
            var span = _buffer.GetSpan(2);
            span[0] = (byte)(major | 24);
            span[1] = (byte)value;
            _buffer.Advance(2);
        }
        else if (value <= ushort.MaxValue)
        {
            var span = _buffer.GetSpan(3);
            span[0] = (byte)(major | 25);
            BinaryPrimitives.WriteUInt16BigEndian(span[1..], (ushort)value);
            _buffer.Advance(3);
        }
        else if (value <= uint.MaxValue)
        {
            var span = _buffer.GetSpan(5);
            span[0] = (byte)(major | 26);
            BinaryPrimitives.WriteUInt32BigEndian(span[1..], (uint)value);
            _buffer.Advance(5);
        }
        else
        {
            var span = _buffer.GetSpan(9);
            span[0] = (byte)(major | 27);
            BinaryPrimitives.WriteUInt64BigEndian(span[1..], value);
            _buffer.Advance(9);
        }
    }

    private void WriteRaw(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty) return;
        var span = _buffer.GetSpan(bytes.Length);
        bytes.CopyTo(span);
        _buffer.Advance(bytes.Length);
    }
}
