/*
 * Carries a user together with a read-only list of revoked session details.
 */
namespace Lorrirex;

public sealed record LorrirexAdminStatusResponse(
    LorrirexUser User,
    IReadOnlyList<RevokedSessionInfo> Revoked);
