/*
 * Links a user to one contact, with a state and a start time.
 */
namespace Lorrirex;

public sealed record LorrirexContact(
    string UserId,
    string ContactUserId,
    LorrirexContactState State,
    DateTimeOffset Since);
