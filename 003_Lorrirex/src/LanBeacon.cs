/*
 * Presence data: device, user, port, optional timestamp and signature.
 */
namespace Lorrirex;

public sealed record LanBeacon(
    string DeviceId,
    string UserId,
    int Port,
    long? Timestamp = null,
    string? Signature = null);
