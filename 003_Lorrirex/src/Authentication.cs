using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Lorrirex;

/// <summary>
/// Account-wide role, separate from ConversationRole, which applies within a single conversation.
/// </summary>
public enum LorrirexRole
{
    Member,
    Admin
}

/// <summary>
/// Authentication and session service. Plain tokens are returned once, so a
/// database leak reveals no usable credential.
/// </summary>
public interface ILorrirexAuthService
{
    /// <summary>
    /// The plain tokens in the response cannot be retrieved later, because the service keeps no
    /// usable copy.
    /// </summary>
    ValueTask<LorrirexAuthResponse> RegisterAsync(LorrirexRegisterRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Prefer the overload that takes remoteAddress when the caller's address is known, so the
    /// session list can show it.
    /// </summary>
    ValueTask<LorrirexAuthResponse> LoginAsync(LorrirexLoginRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Login with the caller's network address recorded for session visibility.
    /// The address is informational only.
    /// </summary>
    ValueTask<LorrirexAuthResponse> LoginAsync(LorrirexLoginRequest request, string remoteAddress, CancellationToken cancellationToken = default);

    /// <summary>Resolves a valid access token to its principal; throws <see cref="LorrirexHubException"/> (Unauthorized) otherwise.</summary>
    ValueTask<AuthenticatedPrincipal> ValidateTokenAsync(string accessToken, CancellationToken cancellationToken = default);

    /// <summary>Revokes the session behind an access token (explicit revocation).</summary>
    ValueTask LogoutAsync(string accessToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Exchanges a refresh token for a new access token.
    /// The presented refresh token is retired; replaying an already
    /// retired token is treated as theft and revokes the whole session.
    /// </summary>
    ValueTask<LorrirexAuthResponse> RefreshAsync(string refreshToken, string remoteAddress = null, CancellationToken cancellationToken = default);

    /// <summary>Sessions of a user, for their own session list and administration.</summary>
    ValueTask<IReadOnlyList<LorrirexAuthSession>> ListSessionsAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes one session of a user. The actor must be the session's owner or an administrator.
    /// Every live socket of the revoked session becomes stale.
    /// </summary>
    ValueTask<RevokedSessionInfo> RevokeSessionAsync(string sessionId, string actorUserId, CancellationToken cancellationToken = default);

    /// <summary>Revokes every session of a user, optionally keeping one.</summary>
    ValueTask<IReadOnlyList<RevokedSessionInfo>> RevokeAllSessionsAsync(string userId, string exceptSessionId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes the password and revokes every other session, forcing re-authentication
    /// on all devices. The current session survives only
    /// when <paramref name="exceptSessionId"/> names it.
    /// </summary>
    ValueTask<IReadOnlyList<RevokedSessionInfo>> ChangePasswordAsync(string userId, string currentPassword, string newPassword, string exceptSessionId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Administrator reset: sets a new password and revokes every session of the
    /// account. Unlike <see cref="ChangePasswordAsync"/>, no current password is
    /// required, so it must only be reachable through the administrator capability
    /// and its server-side confirmation. Revoked sockets
    /// become stale, so subscriptions are refused afterwards.
    /// </summary>
    ValueTask<IReadOnlyList<RevokedSessionInfo>> AdminResetPasswordAsync(string userId, string newPassword, CancellationToken cancellationToken = default);

    /// <summary>
    /// Administrator unlock for a failed-login bucket that is still locked.
    /// Idempotent. The attempt counter is cleared,
    /// so the account cannot be re-locked by the same count of failures.
    /// </summary>
    ValueTask UnlockAsync(string userNameLower, string actorUserId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether the principal's session has re-verified the password recently
    /// enough to authorize the named operation.
    /// </summary>
    ValueTask<LorrirexElevation> GetElevationAsync(AuthenticatedPrincipal principal, TimeSpan window, CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-verifies the password and marks the calling session as elevated for
    /// <paramref name="window"/>. The elevation is a timestamp on the live
    /// session row, so revoking that session removes it immediately rather than
    /// waiting for a token to expire. The password itself is never stored.
    /// </summary>
    ValueTask<LorrirexElevation> ElevateAsync(AuthenticatedPrincipal principal, string password, TimeSpan window, string remoteAddress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether a subscribed request subject's session is still active. Socket
    /// subscriptions are enforced against this revocation state.
    /// <para>
    /// Compatibility shim: equivalent to calling
    /// <see cref="FindInactiveSessionsAsync"/> over a single-element collection
    /// and asking whether the session is absent from the result. New call sites
    /// should use the collection method so a buffered revocation batch is
    /// evaluated as one query rather than N awaits.
    /// </para>
    /// </summary>
    ValueTask<bool> IsSessionActiveAsync(string userId, string sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Bulk revocation probe.
    /// Returns the subset of <paramref name="sessions"/> whose backing session is
    /// <em>not</em> active — the socket hub unions this across every dirty user
    /// in a flush window so the subscription sweep is one query per window, not
    /// one per user. Input pairs with an empty id are treated as inactive
    /// (matching <see cref="IsSessionActiveAsync"/>).
    /// </summary>
    ValueTask<IReadOnlySet<SocketSessionKey>> FindInactiveSessionsAsync(
        IReadOnlyCollection<SocketSessionKey> sessions,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Enables the startup bootstrap administrator only. Authentication remains
    /// independently enabled by the configured signing key and hashing pepper.
    /// </summary>
    ValueTask<IReadOnlyCollection<string>> EnsureAdminAccountsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The password arrives in plain form. Keep it out of logs and out of the audit trail, which
    /// stores no secrets.
    /// </summary>
    ValueTask<bool> EnsureDefaultAdminAsync(string userName, string password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether the account currently holds the administrator capability of record.
    /// Synchronous so the HTTP and socket composition seams
    /// can use it; the value is a resolved, server-rendered permission, not a
    /// browser-supplied identity.
    /// </summary>
    bool IsAdmin(string userId);
    /// <summary>
    /// Awaitable counterpart of IsAdmin.
    /// </summary>
    ValueTask<bool> IsAdminAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Authenticates through a configured external provider.
    /// Resolves the verified identity to a local account through the provider's own
    /// stable-link store — the external claim is never used as a key into Lorrirex tables.
    /// Linking an unknown or unverified identity is always refused.
    /// </summary>
    ValueTask<LorrirexAuthResponse> LoginExternalAsync(LorrirexExternalLoginRequest request, string remoteAddress = null, CancellationToken cancellationToken = default);
}
