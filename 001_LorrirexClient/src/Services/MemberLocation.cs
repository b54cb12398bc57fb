using System;

namespace Lorrirex.Client.Services;

/// <summary>
/// A group member's last reported location.
/// </summary>
public sealed record MemberLocation(
    string UserId,
    double Latitude,
    double Longitude,
    double AccuracyMeters,
    DateTimeOffset ReportedAt,
    DateTimeOffset ReceivedAt,
    DateTimeOffset SharingUntil)
{
    /// <summary>The member's share has ended by <paramref name="now"/>.</summary>
    public bool Expired(DateTimeOffset now) => SharingUntil <= now;
}
