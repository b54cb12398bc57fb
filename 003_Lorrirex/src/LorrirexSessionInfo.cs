/*
 * Describes one session's device, its timestamps and whether it is current.
 */
namespace Lorrirex;

public sealed record LorrirexSessionInfo(
    string SessionId,
    string DeviceId,
    string DeviceName,
    DateTimeOffset CreatedAt,
    DateTimeOffset LastSeenAt,
    bool Current);
