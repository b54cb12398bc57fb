/*
 * An immutable record of one user's shared position in a conversation, with accuracy and sharing
 * end time.
 */
namespace Lorrirex;

public sealed record LocationNotice(
    string ConversationId,
    string UserId,
    double Latitude,
    double Longitude,
    double AccuracyMeters,
    DateTimeOffset At,
    DateTimeOffset SharingUntil);
