/*
 * Wraps a read-only list of revoked session details as a response.
 */
namespace Lorrirex;

public sealed record LorrirexRevokedSessionsResponse(
    IReadOnlyList<RevokedSessionInfo> Revoked);
