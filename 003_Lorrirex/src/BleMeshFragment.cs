namespace Lorrirex;

/// <summary>
/// One numbered fragment of a mesh frame: the frame it belongs to, its hop
/// budget, its position among the fragments, and its bytes.
/// </summary>
public readonly record struct BleMeshFragment(
    Guid FrameId,
    byte Ttl,
    ushort Index,
    ushort Count,
    ReadOnlyMemory<byte> Payload);
