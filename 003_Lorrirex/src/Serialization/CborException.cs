/*
 * Raised by the CBOR reader and envelope codec on malformed input.
 */
using System;

namespace Lorrirex.Serialization;

public sealed class CborException : Exception
{
    public CborException(string message) : base(message)
    {
    }
}
