/*
 * Implements account sign-in for the service: password registration and login, external identity
 * (SSO) login, access-token validation, refresh-token rotation, session listing and revocation,
 * password change and reset, step-up elevation, and admin account provisioning. A successful login
 * or registration resolves a device and then calls IssueTokenAsync. That method stores a token
 * record keyed by the hash of a random access token and, when a session store is present, a
 * session that holds the refresh-token hash. ValidateTokenAsync checks a per-instance cache first,
 * then the token, user, device and session stores. Rotation and revocation of a session are
 * serialized by striped semaphores keyed on the session id. Each optional constructor dependency
 * switches its feature off when it is null.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Lorrirex;

public sealed partial class LorrirexAuthService : ILorrirexAuthService
{
    /// <summary>
    /// New credentials are hashed with PBKDF2-SHA256 over a 16-byte salt into a 32-byte hash with
    /// 100,000 iterations. Verification reads the iteration count stored with each credential, so
    /// changing Pbkdf2Iterations affects only passwords saved afterwards.
    /// </summary>
    private const int SaltSizeBytes = 16;
    private const int HashSizeBytes = 32;
    private const int Pbkdf2Iterations = 100_000;
    /// <summary>
    /// 32 random bytes encode to 44 base64 characters with one '=' pad, so CreateToken yields
    /// 43-character tokens once the pad is trimmed.
    /// </summary>
    private const int TokenSizeBytes = 32;
    /// <summary>
    /// Fallback minimum used by ValidatePasswordPolicy only when the configured MinPasswordLength
    /// is zero or negative.
    /// </summary>
    private const int MinPasswordLength = 8;
    /// <summary>
    /// RegisterAsync rejects trimmed names over these limits, while ProvisionExternalUserAsync
    /// truncates them instead.
    /// </summary>
    public const int MaxUserNameLength = 64;
    public const int MaxDisplayNameLength = 64;
    /// <summary>
    /// The same text is used for a blank, unknown or inactive name, a missing credential and a
    /// wrong password, so a caller cannot tell which check failed.
    /// </summary>
    private const string InvalidCredentialsMessage = "Invalid user name or password.";
    private const string LockedOutMessage = "Too many failed attempts. Try again later.";

    /// <summary>
    /// Rounds the remaining lockout up so it is never understated. For example, 0.2 s gives "1
    /// second", 45.1 s gives "46 seconds", exactly 60 s gives "1 minute" and 61 s gives "2
    /// minutes".
    /// </summary>
    private static string FormatLockedOutMessage(TimeSpan remaining)
    {
        // A zero or negative remaining time falls back to the generic message, with no number in
        // it.
        if (remaining <= TimeSpan.Zero)
        {
            return LockedOutMessage;
        }

        if (remaining < TimeSpan.FromMinutes(1))
        {
            var seconds = Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds));
            return $"Too many failed attempts. Try again in {seconds} second{(seconds == 1 ? "" : "s")}.";
        }

        var minutes = (int)Math.Ceiling(remaining.TotalMinutes);
        return $"Too many failed attempts. Try again in {minutes} minute{(minutes == 1 ? "" : "s")}.";
    }
    /// <summary>
    /// ChangePasswordAsync prefixes the user id with this value, so failures of the current
    /// password are counted under keys that never coincide with the lowercase user names used by
    /// login.
    /// </summary>
    private const string PasswordChangeThrottlePrefix = "PWCHANGE:";
    private const string InvalidRefreshTokenMessage = "Invalid refresh token.";
    /// <summary>
    /// Distinct session ids can hash to the same stripe. Sharing a stripe only makes one caller
    /// wait for the other; it never merges their data.
    /// </summary>
    private const int SessionGateStripes = 64;
    /// <summary>
    /// Salt for the dummy hash computed when the named account is missing or has no
    /// credential, so the response time does not reveal whether a user name is taken.
    /// </summary>
    private static readonly byte[] DummySalt = RandomNumberGenerator.GetBytes(SaltSizeBytes);

    /// <summary>
    /// The first five dependencies are required, and the constructor throws on null for each. The
    /// optional ones below disable features when they are null.
    /// </summary>
    private readonly IUserStore _userStore;
    private readonly ICredentialStore _credentialStore;
    private readonly ITokenStore _tokenStore;
    private readonly LorrirexHostOptions _options;
    private readonly ILogger<LorrirexAuthService> _logger;
    /// <summary>
    /// With no session store, refresh throws, validation skips the revocation check, and the list
    /// and revoke methods return empty results or null.
    /// </summary>
    private readonly IAuthSessionStore? _sessionStore;
    /// <summary>
    /// With no throttle, no lockout is checked and no failure is counted for login, password change
    /// or elevation.
    /// </summary>
    private readonly LoginThrottle? _loginThrottle;
    private readonly IAuditLog? _auditLog;
    private readonly IExternalIdentityStore? _externalIdentityStore;
    /// <summary>
    /// Serializes the check-then-create steps in RegisterAsync and ProvisionExternalUserAsync. With
    /// none configured, those steps are not serialized.
    /// </summary>
    private readonly IRegistrationGate? _registrationGate;
    /// <summary>
    /// Lets ValidateTokenAsync skip the token, device and session lookups on a hit. Entries are
    /// removed by token hash on expiry, logout and rotation, and by user when a device is saved or
    /// a session is revoked.
    /// </summary>
    private readonly TokenValidationCache _tokenCache;
    /// <summary>Striped guards around session rotation and revocation so a concurrent rotate and revoke cannot interleave.</summary>
    private readonly SemaphoreSlim[] _sessionGates = Enumerable
        .Range(0, SessionGateStripes)
        .Select(_ => new SemaphoreSlim(1, 1))
        .ToArray();

    /// <summary>
    /// Holds the admin ids from configuration. It stays empty until EnsureAdminAccountsAsync runs,
    /// which replaces the whole set rather than mutating it, so readers see either the old set or
    /// the new one.
    /// </summary>
    private HashSet<string> _adminUserIds = new(StringComparer.Ordinal);

    public LorrirexAuthService(
        IUserStore userStore,
        ICredentialStore credentialStore,
        ITokenStore tokenStore,
        LorrirexHostOptions options,
        ILogger<LorrirexAuthService> logger,
        IAuthSessionStore? sessionStore = null,
        LoginThrottle? loginThrottle = null,
        IAuditLog? auditLog = null,
        IExternalIdentityStore? externalIdentityStore = null,
        IRegistrationGate? registrationGate = null)
    {
        _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
        _credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));
        _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _sessionStore = sessionStore;
        _loginThrottle = loginThrottle;
        _auditLog = auditLog;
        _externalIdentityStore = externalIdentityStore;
        _registrationGate = registrationGate;
        // The cache lifetime comes from options.TokenCacheTtl. The cache belongs to this instance,
        // so its entries are not shared with any other instance.
        _tokenCache = new TokenValidationCache(options.TokenCacheTtl, 200_000);
    }

    /// <summary>
    /// Validates the input, creates the user under the registration gate, then saves the password
    /// and a new device, and issues tokens. The user record is saved before the credential, so a
    /// login that lands between the two finds no credential and gets the generic
    /// invalid-credentials error.
    /// </summary>
    public async ValueTask<LorrirexAuthResponse> RegisterAsync(
        LorrirexRegisterRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.UserName))
        {
            throw new LorrirexAuthException("User name is required.");
        }

        // The name is trimmed before the length check and stored trimmed, so " bob " registers as
        // "bob".
        var userName = request.UserName.Trim();
        if (userName.Length > MaxUserNameLength)
        {
            throw new LorrirexAuthException($"User name is limited to {MaxUserNameLength} characters.");
        }

        // A blank display name defaults to the trimmed user name.
        var displayName = string.IsNullOrWhiteSpace(request.DisplayName) ? userName : request.DisplayName.Trim();
        if (displayName.Length > MaxDisplayNameLength)
        {
            throw new LorrirexAuthException($"Display name is limited to {MaxDisplayNameLength} characters.");
        }

        // A reserved admin name gets the same "already taken" text as a real duplicate, so the
        // reservation is not revealed.
        if (IsReservedAdminUserName(userName))
        {
            throw new LorrirexAuthException("User name is already taken.");
        }

        // The password policy is checked before any store is touched, so a rejected password
        // leaves nothing behind.
        ValidatePasswordPolicy(userName, request.Password);

        // Serialize the check-then-create so two registrations racing for the same
        // name or id cannot both pass and clobber each other.
        LorrirexUser user;
        // A using statement over a null value disposes nothing, so without a gate this block
        // simply runs unguarded.
        using (_registrationGate is null ? null : await _registrationGate.EnterAsync(cancellationToken).ConfigureAwait(false))
        {
            if (await _userStore.GetUserByUserNameAsync(userName, cancellationToken).ConfigureAwait(false) is not null)
            {
                throw new LorrirexAuthException("User name is already taken.");
            }

            // Different names can map to the same id; "Bob Smith" and "bob.smith" both become
            // "bob-smith". That is why the name check alone is not enough and the derived id is
            // checked too.
            var userId = CreateUserId(userName);
            if (await _userStore.GetUserAsync(userId, cancellationToken).ConfigureAwait(false) is not null)
            {
                throw new LorrirexAuthException("User name is already taken.");
            }

            user = LorrirexUser.Create(displayName, userName, null, userId);
            await _userStore.SaveUserAsync(user, cancellationToken).ConfigureAwait(false);
        }

        // This runs after the gate is released, so the 100,000-iteration hash does not hold up
        // other registrations.
        await SavePasswordAsync(user.Id, request.Password, cancellationToken).ConfigureAwait(false);

        // Registration always creates a fresh device. Any device id in the request is not
        // consulted here.
        var device = LorrirexDevice.Create(user.Id, request.DeviceName, null) with
        {
            PublicKey = request.DevicePublicKey,
            LastSeenAt = DateTimeOffset.UtcNow
        };

        await _userStore.SaveDeviceAsync(device, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Registered user {UserId} with device {DeviceId}.", user.Id, device.Id);
        await AuditAsync(AuditActions.Register, user.Id, user.Id, null, null, cancellationToken).ConfigureAwait(false);
        await AuditAsync(AuditActions.DeviceRegistered, user.Id, device.Id, null, null, cancellationToken).ConfigureAwait(false);
        // Registration and login end in the same token issue, so a new account is signed in at
        // once.
        return await IssueTokenAsync(user, device, cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<LorrirexAuthResponse> LoginAsync(
        LorrirexLoginRequest request,
        CancellationToken cancellationToken = default)
    {
        // Delegates with no remote address, so the throttle sees a null address for these
        // attempts.
        return LoginAsync(request, remoteAddress: null, cancellationToken);
    }

    public async ValueTask<LorrirexAuthResponse> LoginAsync(
        LorrirexLoginRequest request,
        string? remoteAddress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A blank name or empty password is rejected before the throttle check and is not counted
        // as a failure.
        if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrEmpty(request.Password))
        {
            throw new LorrirexAuthException(InvalidCredentialsMessage);
        }

        var userName = request.UserName.Trim();
        // The lowercased name keys the throttle and the audit target, so "Bob" and "bob" share one
        // lockout. The store lookup below uses the trimmed name as typed.
        var userNameLower = userName.ToLowerInvariant();
        // A lockout is checked before any lookup or hashing, and the refused attempt is audited as
        // "lockout-active".
        if (_loginThrottle is { } throttle && throttle.GetLockout(userNameLower, remoteAddress) is { } lockout)
        {
            await AuditAsync(AuditActions.AccountLocked, actorUserId: null, userNameLower, "lockout-active", remoteAddress, cancellationToken).ConfigureAwait(false);
            throw new LorrirexAuthException(FormatLockedOutMessage(lockout));
        }

        var user = await _userStore.GetUserByUserNameAsync(userName, cancellationToken).ConfigureAwait(false);
        // An inactive account is handled exactly like a missing one.
        if (user is null || user.Status != UserStatus.Active)
        {
            // Perform the same password work as the verification path so a missing
            // account is indistinguishable from a wrong password by timing.
            HashPassword(request.Password, DummySalt, Pbkdf2Iterations);
            // Failures against unknown names are counted too, so guessing names also leads to a
            // lockout.
            _loginThrottle?.RecordFailure(userNameLower, remoteAddress);
            await AuditAsync(AuditActions.LoginFailed, user?.Id, userNameLower, "unknown-or-inactive", remoteAddress, cancellationToken).ConfigureAwait(false);
            throw new LorrirexAuthException(InvalidCredentialsMessage);
        }

        // An account created through external sign-in has no credential, because
        // ProvisionExternalUserAsync saves none, so it ends up here.
        var credential = await _credentialStore.GetAsync(user.Id, cancellationToken).ConfigureAwait(false);
        if (credential is null)
        {
            HashPassword(request.Password, DummySalt, Pbkdf2Iterations);
            _loginThrottle?.RecordFailure(userNameLower, remoteAddress);
            await AuditAsync(AuditActions.LoginFailed, user.Id, userNameLower, "no-credential", remoteAddress, cancellationToken).ConfigureAwait(false);
            throw new LorrirexAuthException(InvalidCredentialsMessage);
        }

        // VerifyPassword rehashes with the salt and iteration count stored in the credential.
        if (!VerifyPassword(credential, request.Password))
        {
            _logger.LogWarning("Failed login attempt for user {UserId}.", user.Id);
            _loginThrottle?.RecordFailure(userNameLower, remoteAddress);
            await AuditAsync(AuditActions.LoginFailed, user.Id, userNameLower, "bad-password", remoteAddress, cancellationToken).ConfigureAwait(false);
            throw new LorrirexAuthException(InvalidCredentialsMessage);
        }

        // A success clears the throttle state by name only; the remote address is not passed.
        _loginThrottle?.RecordSuccess(userNameLower);
        // Reuses a device that this user owns, or creates a new one. Either way it drops the
        // user's cached tokens.
        var device = await ResolveDeviceAsync(user, request, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("User {UserId} logged in with device {DeviceId}.", user.Id, device.Id);
        await AuditAsync(AuditActions.LoginSucceeded, user.Id, user.Id, null, remoteAddress, cancellationToken).ConfigureAwait(false);
        LorrirexMetrics.AuthLogins.Add(1, new KeyValuePair<string, object?>("method", "password"));
        return await IssueTokenAsync(user, device, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for every rejection instead of throwing, and cleans up only expired records. A
    /// cache hit still reloads the user, so deactivation takes effect at once, but the device and
    /// session id come from the cache entry.
    /// </summary>
    public async ValueTask<AuthenticatedPrincipal?> ValidateTokenAsync(
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return null;
        }

        // Only the hash is looked up and cached; the raw token is never stored.
        var tokenHash = LorrirexTokenHash.Compute(accessToken);
        var now = DateTimeOffset.UtcNow;

        if (_tokenCache.TryGet(tokenHash, now, out var cached))
        {
            var cachedUser = await _userStore.GetUserAsync(cached.UserId, cancellationToken).ConfigureAwait(false);
            if (cachedUser is null || cachedUser.Status != UserStatus.Active)
            {
                return null;
            }

            return new AuthenticatedPrincipal(cachedUser, cached.Device)
            {
                SessionId = cached.SessionId,
                AccessTokenExpiresAt = cached.TokenExpiresAt
            };
        }

        // The epoch is read before the awaited lookups, not after, and handed to Set with the
        // result. This ties the cache write to the cache state seen at the start of this
        // validation.
        var cacheEpoch = _tokenCache.Epoch;
        var record = await _tokenStore.GetAsync(tokenHash, cancellationToken).ConfigureAwait(false);
        if (record is null)
        {
            return null;
        }

        // The check uses <=, so a token whose expiry equals now is already rejected. The expired
        // record is removed from both the cache and the store.
        if (record.ExpiresAt <= now)
        {
            _tokenCache.Remove(tokenHash);
            await _tokenStore.DeleteAsync(tokenHash, cancellationToken).ConfigureAwait(false);
            return null;
        }

        var user = await _userStore.GetUserAsync(record.UserId, cancellationToken).ConfigureAwait(false);
        // A missing or inactive user yields null but leaves the token record in place.
        if (user is null || user.Status != UserStatus.Active)
        {
            return null;
        }

        var device = await _userStore.GetDeviceAsync(record.DeviceId, cancellationToken).ConfigureAwait(false);
        if (device is null)
        {
            return null;
        }

        string? sessionId = null;
        if (_sessionStore is not null)
        {
            var session = await _sessionStore.GetByAccessTokenHashAsync(tokenHash, cancellationToken).ConfigureAwait(false);
            // If no session matches the token hash, the token is still accepted with a null
            // session id. Only an explicitly revoked session fails validation.
            if (session is not null && session.IsRevoked)
            {
                return null;
            }

            sessionId = session?.SessionId;
        }

        // The cache stores the user id rather than the user, which is why a hit reloads the user
        // above.
        _tokenCache.Set(tokenHash, user.Id, device, sessionId, record.ExpiresAt, cacheEpoch, now);

        return new AuthenticatedPrincipal(user, device) { SessionId = sessionId, AccessTokenExpiresAt = record.ExpiresAt };
    }

    /// <summary>
    /// Returns false for a missing or inactive user. With a null session id or no session store,
    /// the result depends on the user alone; otherwise the session must exist, be unrevoked and
    /// belong to this user.
    /// </summary>
    public async ValueTask<bool> IsSessionActiveAsync(
        string userId,
        string? sessionId,
        CancellationToken cancellationToken = default)
    {
        var user = await _userStore.GetUserAsync(userId, cancellationToken).ConfigureAwait(false);
        if (user is null || user.Status != UserStatus.Active)
        {
            return false;
        }

        if (sessionId is null || _sessionStore is null)
        {
            return true;
        }

        var session = await _sessionStore.GetAsync(sessionId, cancellationToken).ConfigureAwait(false);
        return session is not null && !session.IsRevoked && string.Equals(session.UserId, userId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks many socket sessions in batches. It returns the keys whose user is missing or
    /// inactive, or whose session is missing, revoked or owned by another user. An empty input
    /// returns an empty set without any store calls.
    /// </summary>
    public async ValueTask<IReadOnlySet<SocketSessionKey>> FindInactiveSessionsAsync(
        IReadOnlyCollection<SocketSessionKey> sessions,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        var inactive = new HashSet<SocketSessionKey>();
        if (sessions.Count == 0)
        {
            return inactive;
        }

        var distinctUserIds = sessions
            .Select(key => key.UserId)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        IReadOnlyList<LorrirexUser> users;
        // Uses a bulk loader when the user store offers one. Otherwise it loads users one at a
        // time, once per distinct id.
        if (_userStore is IUserDeviceDirectory directory)
        {
            users = await directory.GetUsersAsync(distinctUserIds, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var loaded = new List<LorrirexUser>(distinctUserIds.Length);
            foreach (var id in distinctUserIds)
            {
                var loadedUser = await _userStore.GetUserAsync(id, cancellationToken).ConfigureAwait(false);
                if (loadedUser is not null)
                {
                    loaded.Add(loadedUser);
                }
            }

            users = loaded;
        }

        // Users that could not be loaded are absent from this set, so their keys count as
        // inactive.
        var activeUsers = users
            .Where(user => user.Status == UserStatus.Active)
            .Select(user => user.Id)
            .ToHashSet(StringComparer.Ordinal);

        Dictionary<string, LorrirexAuthSession>? activeSessions = null;
        if (_sessionStore is not null)
        {
            var sessionIds = sessions
                .Where(key => key.SessionId is not null)
                .Select(key => key.SessionId!)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // A session id that GetManyAsync does not return is treated the same as a revoked one.
            var records = await _sessionStore.GetManyAsync(sessionIds, cancellationToken).ConfigureAwait(false);
            activeSessions = records
                .Where(session => !session.IsRevoked)
                .ToDictionary(session => session.SessionId, StringComparer.Ordinal);
        }

        foreach (var key in sessions)
        {
            var userActive = activeUsers.Contains(key.UserId);
            // A key with a null session id, or any key when there is no session store, is judged
            // by its user alone. A key (u1, s1) where s1 belongs to u2 is reported inactive.
            var sessionValid = key.SessionId is null
                || activeSessions is null
                || (activeSessions.TryGetValue(key.SessionId, out var session) && string.Equals(session.UserId, key.UserId, StringComparison.Ordinal));

            if (!userActive || !sessionValid)
            {
                inactive.Add(key);
            }
        }

        return inactive;
    }

    /// <summary>
    /// An unknown or blank token is ignored without error. A live session is revoked, which also
    /// deletes its access-token record; otherwise the token record and its cache entry are deleted
    /// directly.
    /// </summary>
    public async ValueTask LogoutAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        var tokenHash = LorrirexTokenHash.Compute(accessToken);
        if (_sessionStore is not null)
        {
            var located = await _sessionStore.GetByAccessTokenHashAsync(tokenHash, cancellationToken).ConfigureAwait(false);
            if (located is not null)
            {
                // The session is re-read under its gate, because it may have been rotated or
                // revoked between the lookup and acquiring the gate.
                using var logoutGate = await AcquireSessionGateAsync(located.SessionId, cancellationToken).ConfigureAwait(false);
                var session = await _sessionStore.GetAsync(located.SessionId, cancellationToken).ConfigureAwait(false);
                if (session is not null && !session.IsRevoked)
                {
                    await RevokeSessionInternalAsync(session, "logout", cancellationToken).ConfigureAwait(false);
                    await AuditAsync(AuditActions.SessionRevoked, session.UserId, session.SessionId, "logout", null, cancellationToken).ConfigureAwait(false);
                    return;
                }
            }
        }

        // This also runs when the session is already revoked or when there is no session store, so
        // the presented token is deleted in every case.
        _tokenCache.Remove(tokenHash);
        await _tokenStore.DeleteAsync(tokenHash, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<LorrirexAuthResponse> RefreshAsync(
        string refreshToken,
        string? remoteAddress = null,
        CancellationToken cancellationToken = default)
    {
        // Without a session store no refresh token was ever issued, so refresh is refused
        // outright.
        if (_sessionStore is null)
        {
            throw new LorrirexAuthException("Refresh is not supported.");
        }

        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            throw new LorrirexAuthException(InvalidRefreshTokenMessage);
        }

        var presentedHash = LorrirexTokenHash.Compute(refreshToken);
        // The session is found by the presented hash, then re-read under its gate. That fresh
        // copy's current and previous refresh hashes decide the outcome below.
        var located = await _sessionStore.GetByRefreshTokenHashAsync(presentedHash, cancellationToken).ConfigureAwait(false);
        if (located is null)
        {
            throw new LorrirexAuthException(InvalidRefreshTokenMessage);
        }

        using var rotateGate = await AcquireSessionGateAsync(located.SessionId, cancellationToken).ConfigureAwait(false);
        // A concurrent refresh holding the same gate may have rotated the session, so the
        // presented token may now match only PreviousRefreshTokenHash.
        var session = await _sessionStore.GetAsync(located.SessionId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            throw new LorrirexAuthException(InvalidRefreshTokenMessage);
        }

        if (session.IsRevoked)
        {
            throw new LorrirexAuthException("Session has been revoked.");
        }

        // RotateAsync never moves RefreshExpiresAt, so a session cannot be refreshed beyond the
        // lifetime set when IssueTokenAsync created it.
        if (session.RefreshExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new LorrirexAuthException("Refresh token has expired.");
        }

        var user = await _userStore.GetUserAsync(session.UserId, cancellationToken).ConfigureAwait(false);
        // A deleted or inactive user, or a missing device, is reported as revoked, but the session
        // record itself is not marked.
        if (user is null || user.Status != UserStatus.Active)
        {
            throw new LorrirexAuthException("Session has been revoked.");
        }

        var device = await _userStore.GetDeviceAsync(session.DeviceId, cancellationToken).ConfigureAwait(false);
        if (device is null)
        {
            throw new LorrirexAuthException("Session has been revoked.");
        }

        var now = DateTimeOffset.UtcNow;
        if (string.Equals(session.RefreshTokenHash, presentedHash, StringComparison.Ordinal))
        {
            return await RotateAsync(session, user, device, now, remoteAddress, cancellationToken).ConfigureAwait(false);
        }

        // The previous token is refused without revocation inside the grace window; a negative
        // RefreshGraceSeconds counts as 0. With a 10 s grace, presenting it 4 s after rotation is
        // just refused, while 30 s after revokes the whole session as reuse.
        if (string.Equals(session.PreviousRefreshTokenHash, presentedHash, StringComparison.Ordinal))
        {
            if (session.SupersededAt is { } supersededAt && now - supersededAt <= TimeSpan.FromSeconds(Math.Max(0, _options.RefreshGraceSeconds)))
            {
                await AuditAsync(AuditActions.RefreshGraceRefused, user.Id, session.SessionId, "grace-window-refused", remoteAddress, cancellationToken).ConfigureAwait(false);
                throw new LorrirexAuthException(InvalidRefreshTokenMessage);
            }

            await RevokeSessionInternalAsync(session, "refresh-reuse", cancellationToken).ConfigureAwait(false);
            await AuditAsync(AuditActions.RefreshReuseDetected, user.Id, session.SessionId, null, remoteAddress, cancellationToken).ConfigureAwait(false);
            throw new LorrirexAuthException("Refresh token reuse detected.");
        }

        // Any older token, such as R1 after R1→R2→R3, matches neither hash and gets the generic
        // error without revocation.
        throw new LorrirexAuthException(InvalidRefreshTokenMessage);
    }

    public async ValueTask<IReadOnlyList<LorrirexAuthSession>> ListSessionsAsync(
        string userId,
        CancellationToken cancellationToken = default)
    {
        if (_sessionStore is null)
        {
            // Without a session store there are no sessions to list.
            return Array.Empty<LorrirexAuthSession>();
        }

        var sessions = await _sessionStore.ListForUserAsync(userId, cancellationToken).ConfigureAwait(false);
        // Revoked sessions are filtered out here, so the caller sees only live ones.
        return sessions.Where(s => !s.IsRevoked).ToArray();
    }

    /// <summary>
    /// Returns null when there is no session store or the id is unknown. It throws when the actor
    /// neither owns the session nor is an admin. An already revoked session still returns its info,
    /// but no second revocation or audit entry is written.
    /// </summary>
    public async ValueTask<RevokedSessionInfo?> RevokeSessionAsync(
        string sessionId,
        string actorUserId,
        CancellationToken cancellationToken = default)
    {
        if (_sessionStore is null)
        {
            return null;
        }

        var session = await _sessionStore.GetAsync(sessionId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return null;
        }

        // The ownership check uses the copy read before the gate. That is sufficient because
        // rotation and revocation keep UserId unchanged.
        if (!string.Equals(session.UserId, actorUserId, StringComparison.Ordinal)
            && !await IsAdminAsync(actorUserId, cancellationToken).ConfigureAwait(false))
        {
            throw new LorrirexAuthException("Cannot revoke another user's session.");
        }

        using (await AcquireSessionGateAsync(sessionId, cancellationToken).ConfigureAwait(false))
        {
            // The session is re-read under the gate so a concurrent rotation or revocation is seen
            // before acting.
            var current = await _sessionStore.GetAsync(sessionId, cancellationToken).ConfigureAwait(false);
            if (current is not null && !current.IsRevoked)
            {
                await RevokeSessionInternalAsync(current, "revoked", cancellationToken).ConfigureAwait(false);
                await AuditAsync(AuditActions.SessionRevoked, actorUserId, sessionId, null, null, cancellationToken).ConfigureAwait(false);
            }
        }

        // The returned info is built from the first read, so it is returned whether or not this
        // call did the revoking.
        return new RevokedSessionInfo(session.SessionId, session.UserId, session.DeviceId, session.DeviceName);
    }

    /// <summary>
    /// Revokes a user's live sessions one gate at a time and returns only those revoked by this
    /// call. exceptSessionId lets the caller keep its own session. The audit actor is always
    /// userId, including when an admin reset triggers the call.
    /// </summary>
    public async ValueTask<IReadOnlyList<RevokedSessionInfo>> RevokeAllSessionsAsync(
        string userId,
        string? exceptSessionId = null,
        CancellationToken cancellationToken = default)
    {
        if (_sessionStore is null)
        {
            return Array.Empty<RevokedSessionInfo>();
        }

        var sessions = await _sessionStore.ListForUserAsync(userId, cancellationToken).ConfigureAwait(false);
        var revoked = new List<RevokedSessionInfo>();
        foreach (var session in sessions)
        {
            // Sessions that are already revoked are skipped before taking a gate, so no time is
            // spent waiting on them.
            if (session.IsRevoked)
            {
                continue;
            }

            if (exceptSessionId is not null && string.Equals(session.SessionId, exceptSessionId, StringComparison.Ordinal))
            {
                continue;
            }

            using (await AcquireSessionGateAsync(session.SessionId, cancellationToken).ConfigureAwait(false))
            {
                var current = await _sessionStore.GetAsync(session.SessionId, cancellationToken).ConfigureAwait(false);
                if (current is null || current.IsRevoked)
                {
                    // continue leaves the using block, which releases the gate before the next
                    // session is taken.
                    continue;
                }

                await RevokeSessionInternalAsync(current, "revoked", cancellationToken).ConfigureAwait(false);
            }

            await AuditAsync(AuditActions.SessionRevoked, userId, session.SessionId, null, null, cancellationToken).ConfigureAwait(false);
            revoked.Add(new RevokedSessionInfo(session.SessionId, session.UserId, session.DeviceId, session.DeviceName));
        }

        return revoked;
    }

    /// <summary>
    /// Verifies the current password under its own throttle, then applies the policy, saves the new
    /// password and revokes every other session. The list of revoked sessions is returned.
    /// </summary>
    public async ValueTask<IReadOnlyList<RevokedSessionInfo>> ChangePasswordAsync(
        string userId,
        string currentPassword,
        string newPassword,
        string? exceptSessionId = null,
        CancellationToken cancellationToken = default)
    {
        // A missing user and a missing credential both report "Account not found.", so an account
        // with no password cannot change one here.
        var user = await _userStore.GetUserAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new LorrirexAuthException("Account not found.");
        var credential = await _credentialStore.GetAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new LorrirexAuthException("Account not found.");

        var throttleKey = PasswordChangeThrottlePrefix + userId;
        // The user id is passed in the address slot, so this throttle is tied to the account and
        // not to any client address.
        var throttleUser = "user:" + userId;
        if (_loginThrottle?.GetLockout(throttleKey, throttleUser) is { } lockout)
        {
            throw new LorrirexAuthException(FormatLockedOutMessage(lockout));
        }

        // A null current password is treated as empty, which cannot match a stored hash.
        if (!VerifyPassword(credential, currentPassword ?? string.Empty))
        {
            _loginThrottle?.RecordFailure(throttleKey, throttleUser);
            await AuditAsync(AuditActions.LoginFailed, userId, userId, "password-change-bad-current", null, cancellationToken).ConfigureAwait(false);
            throw new LorrirexAuthException("Current password is incorrect.");
        }

        // Success is recorded before the new password is checked, so a policy rejection after a
        // correct current password still clears the failure count.
        _loginThrottle?.RecordSuccess(throttleKey);
        // The new password is compared against the user name, or against the id when the name is
        // null.
        ValidatePasswordPolicy(user.UserName ?? user.Id, newPassword);
        await SavePasswordAsync(userId, newPassword, cancellationToken).ConfigureAwait(false);
        await AuditAsync(AuditActions.PasswordChanged, userId, userId, null, null, cancellationToken).ConfigureAwait(false);
        return await RevokeAllSessionsAsync(userId, exceptSessionId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets a new password with no current-password check and no throttle, then revokes every
    /// session of that user.
    /// </summary>
    public async ValueTask<IReadOnlyList<RevokedSessionInfo>> AdminResetPasswordAsync(
        string userId,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        var user = await _userStore.GetUserAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new LorrirexAuthException("User not found.");
        ValidatePasswordPolicy(user.UserName ?? user.Id, newPassword);
        await SavePasswordAsync(userId, newPassword, cancellationToken).ConfigureAwait(false);
        await AuditAsync(AuditActions.PasswordChanged, userId, userId, "admin-reset", null, cancellationToken).ConfigureAwait(false);
        return await RevokeAllSessionsAsync(userId, exceptSessionId: null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears a login lockout by its lowercase name key, which is the form LoginAsync uses.
    /// Password-change keys are not touched. It does nothing when there is no throttle or the name
    /// is blank.
    /// </summary>
    public ValueTask UnlockAsync(string userNameLower, string? actorUserId, CancellationToken cancellationToken = default)
    {
        if (_loginThrottle is null || string.IsNullOrWhiteSpace(userNameLower))
        {
            return ValueTask.CompletedTask;
        }

        _loginThrottle.Unlock(userNameLower);
        return AuditAsync(AuditActions.AdminAction, actorUserId, userNameLower, "unlock", null, cancellationToken);
    }

    /// <summary>
    /// Re-verifies the signed-in user's password under the same throttle keys as login, so failed
    /// elevations count toward the login lockout. A user with a null name is keyed by the
    /// lowercased id.
    /// </summary>
    public async ValueTask<LorrirexElevation> ElevateAsync(
        AuthenticatedPrincipal principal,
        string password,
        TimeSpan window,
        string? remoteAddress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(principal);

        var userNameLower = (principal.User.UserName ?? principal.User.Id).ToLowerInvariant();
        if (_loginThrottle is { } throttle && throttle.GetLockout(userNameLower, remoteAddress) is { } lockout)
        {
            throw new LorrirexAuthException(FormatLockedOutMessage(lockout));
        }

        // An account with no stored credential cannot elevate by password, and the exception text
        // tells the caller so.
        var credential = await _credentialStore.GetAsync(principal.User.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new LorrirexAuthException("This account signs in through single sign-on. Sign in again to confirm it is you.");

        if (string.IsNullOrEmpty(password) || !VerifyPassword(credential, password))
        {
            _loginThrottle?.RecordFailure(userNameLower, remoteAddress);
            await AuditAsync(AuditActions.AdminElevationFailed, principal.User.Id, principal.User.Id, null, remoteAddress, cancellationToken).ConfigureAwait(false);
            throw new LorrirexAuthException(InvalidCredentialsMessage);
        }

        _loginThrottle?.RecordSuccess(userNameLower);

        // ElevatedUntil is written only when the window is positive, a session store exists, and
        // the principal carries a live session id. In every other case the call still audits and
        // returns.
        if (window > TimeSpan.Zero && _sessionStore is not null && principal.SessionId is { } sessionId)
        {
            var session = await _sessionStore.GetAsync(sessionId, cancellationToken).ConfigureAwait(false);
            if (session is not null && !session.IsRevoked)
            {
                // The window is measured from now, so each call replaces the earlier expiry rather
                // than extending it.
                await _sessionStore.SaveAsync(session with { ElevatedUntil = DateTimeOffset.UtcNow + window }, cancellationToken).ConfigureAwait(false);
            }
        }

        await AuditAsync(AuditActions.AdminElevated, principal.User.Id, principal.User.Id, null, remoteAddress, cancellationToken).ConfigureAwait(false);
        return await GetElevationAsync(principal, window, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves each configured admin name by name, then by derived id, or creates it. The result
    /// replaces the admin set, so a name removed from the configuration stops counting for IsAdmin
    /// after the next call. Accounts created here have no password, so password login fails until
    /// one is set.
    /// </summary>
    public async ValueTask<IReadOnlyCollection<string>> EnsureAdminAccountsAsync(CancellationToken cancellationToken = default)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var configured in _options.AdminUserNames ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(configured))
            {
                continue;
            }

            var userName = configured.Trim();
            var existing = await _userStore.GetUserByUserNameAsync(userName, cancellationToken).ConfigureAwait(false);
            if (existing is not null)
            {
                ids.Add(existing.Id);
                continue;
            }

            var userId = CreateUserId(userName);
            var byId = await _userStore.GetUserAsync(userId, cancellationToken).ConfigureAwait(false);
            if (byId is not null)
            {
                ids.Add(byId.Id);
                continue;
            }

            var admin = LorrirexUser.Create(userName, userName, null, userId);
            await _userStore.SaveUserAsync(admin, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Provisioned reserved admin account {UserId}.", admin.Id);
            await AuditAsync(AuditActions.AdminAction, null, admin.Id, "admin-provisioned", null, cancellationToken).ConfigureAwait(false);
            ids.Add(admin.Id);
        }

        // The set is replaced in a single assignment. IsAdmin therefore never reads a half-built
        // set.
        _adminUserIds = ids;
        return ids;
    }

    /// <summary>
    /// Bootstraps an admin account: creates it (or promotes an existing account of
    /// that name that has no password yet) and seeds the password. An account that
    /// already has a password is left untouched and logged when it is not an admin.
    /// </summary>
    public async ValueTask<bool> EnsureDefaultAdminAsync(
        string userName,
        string password,
        CancellationToken cancellationToken = default)
    {
        // A blank name or empty password does nothing and returns false.
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
        {
            return false;
        }

        var name = userName.Trim();
        // The lookup falls back to the derived id, so a name that normalizes to an existing id is
        // treated as that account.
        var existing = await _userStore.GetUserByUserNameAsync(name, cancellationToken).ConfigureAwait(false)
            ?? await _userStore.GetUserAsync(CreateUserId(name), cancellationToken).ConfigureAwait(false);

        if (existing is not null)
        {
            var credential = await _credentialStore.GetAsync(existing.Id, cancellationToken).ConfigureAwait(false);
            // An existing password is never overwritten; the method returns false and leaves the
            // account as it is.
            if (credential is not null)
            {
                if (existing.Role != LorrirexRole.Admin && !IsAdmin(existing.Id))
                {
                    _logger.LogWarning(
                        "Default admin '{UserName}' is an existing non-admin account with its own password; leaving it untouched. Pick another Lorrirex:DefaultAdmin:UserName or grant the role explicitly.",
                        name);
                }

                return false;
            }

            if (existing.Role != LorrirexRole.Admin)
            {
                existing = existing with { Role = LorrirexRole.Admin, UpdatedAt = DateTimeOffset.UtcNow };
                await _userStore.SaveUserAsync(existing, cancellationToken).ConfigureAwait(false);
            }
        }
        else
        {
            var userId = CreateUserId(name);
            // A new account is stored with the Admin role but is not added to the configured admin
            // set. IsAdminAsync recognizes it through its role, while the synchronous IsAdmin does
            // not.
            existing = LorrirexUser.Create(name, name, null, userId) with { Role = LorrirexRole.Admin };
            await _userStore.SaveUserAsync(existing, cancellationToken).ConfigureAwait(false);
        }

        // A true result means a password was written by this call.
        await SavePasswordAsync(existing.Id, password, cancellationToken).ConfigureAwait(false);
        _logger.LogWarning("Seeded default admin '{UserName}' with the configured bootstrap password. Change it after first sign-in.", name);
        await AuditAsync(AuditActions.AdminAction, null, existing.Id, "default-admin-seeded", null, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Consults only the configured admin set, never the stored role. IsAdminAsync below also
    /// checks the role.
    /// </summary>
    public bool IsAdmin(string userId) =>
        !string.IsNullOrEmpty(userId) && _adminUserIds.Contains(userId);

    /// <summary>
    /// Checks the configured set first, then falls back to the stored user's Admin role. It returns
    /// false for a null, empty or unknown id.
    /// </summary>
    public async ValueTask<bool> IsAdminAsync(string userId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(userId))
        {
            return false;
        }

        if (_adminUserIds.Contains(userId))
        {
            return true;
        }

        var user = await _userStore.GetUserAsync(userId, cancellationToken).ConfigureAwait(false);
        return user is not null && user.Role == LorrirexRole.Admin;
    }

    /// <summary>
    /// Signs in by issuer and subject, with no throttle, and may provision an account. A link whose
    /// user no longer exists counts as unprovisioned, so a new user and link are created when
    /// provisioning is allowed.
    /// </summary>
    public async ValueTask<LorrirexAuthResponse> LoginExternalAsync(
        LorrirexExternalLoginRequest request,
        string? remoteAddress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (_externalIdentityStore is null)
        {
            throw new LorrirexAuthException("External login is not configured.");
        }

        if (string.IsNullOrWhiteSpace(request.Issuer) || string.IsNullOrWhiteSpace(request.Subject))
        {
            throw new LorrirexAuthException("External identity is incomplete.");
        }

        var link = await _externalIdentityStore.FindAsync(request.Issuer, request.Subject, cancellationToken).ConfigureAwait(false);
        var user = link is null ? null : await _userStore.GetUserAsync(link.UserId, cancellationToken).ConfigureAwait(false);
        var provisioned = user is null;
        // The audit target is "issuer|subject" because there is no user id yet.
        if (provisioned && !_options.AllowExternalAccountProvisioning)
        {
            await AuditAsync(
                AuditActions.LoginFailed, null, request.Issuer + "|" + request.Subject, "oidc-provisioning-disabled",
                remoteAddress, cancellationToken).ConfigureAwait(false);
            throw new LorrirexAuthException("This server does not create accounts on first sign-in. Ask an administrator for access.");
        }

        // The device and tokens below are handled the same way for a new or an existing account.
        user ??= await ProvisionExternalUserAsync(request, cancellationToken).ConfigureAwait(false);
        if (user.Status != UserStatus.Active)
        {
            await AuditAsync(AuditActions.LoginFailed, user.Id, user.Id, "oidc-inactive", remoteAddress, cancellationToken).ConfigureAwait(false);
            throw new LorrirexAuthException("Account is not active.");
        }

        // Reconcile the role with what the identity provider currently reports. The
        // claim is authoritative in both directions: demotion upstream demotes here,
        // and an administrator's manual role change is reverted at the next sign-in.
        if (request.IsAdmin is { } isAdminClaim && user.Role != (isAdminClaim ? LorrirexRole.Admin : LorrirexRole.Member))
        {
            // A null IsAdmin claim leaves the stored role unchanged. The audit detail names the
            // new role, for example "oidc-claim:Admin".
            user = user with { Role = isAdminClaim ? LorrirexRole.Admin : LorrirexRole.Member, UpdatedAt = DateTimeOffset.UtcNow };
            await _userStore.SaveUserAsync(user, cancellationToken).ConfigureAwait(false);
            await AuditAsync(
                AuditActions.RoleChanged, user.Id, user.Id, "oidc-claim:" + user.Role,
                remoteAddress, cancellationToken).ConfigureAwait(false);
        }

        var device = await ResolveDeviceAsync(user, request.DeviceId, request.DeviceName, request.DevicePublicKey, cancellationToken)
            .ConfigureAwait(false);
        _logger.LogInformation("User {UserId} logged in via external identity {Issuer} with device {DeviceId}.", user.Id, request.Issuer, device.Id);
        // The first sign-in of a provisioned account is audited as Register rather than
        // LoginSucceeded.
        await AuditAsync(provisioned ? AuditActions.Register : AuditActions.LoginSucceeded, user.Id, user.Id, "oidc", remoteAddress, cancellationToken).ConfigureAwait(false);
        LorrirexMetrics.AuthLogins.Add(1, new KeyValuePair<string, object?>("method", "sso"));
        return await IssueTokenAsync(user, device, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches configured names case-insensitively after trimming, then checks the derived id
    /// against the admin set. With "admin" in that set, "ADMIN" is caught by the first check and
    /// "admin!" by the second, since it normalizes to "admin".
    /// </summary>
    private bool IsReservedAdminUserName(string userName)
    {
        foreach (var configured in _options.AdminUserNames ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(configured) && string.Equals(configured.Trim(), userName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return _adminUserIds.Contains(CreateUserId(userName));
    }

    /// <summary>
    /// Picks a candidate name from PreferredUserName, then the part of the email before '@', then
    /// "sso-" plus the first 10 hex characters of SHA-256 over "issuer|subject". An email with no
    /// '@', or one starting with '@', is used whole.
    /// </summary>
    private async ValueTask<LorrirexUser> ProvisionExternalUserAsync(LorrirexExternalLoginRequest request, CancellationToken cancellationToken)
    {
        var candidate = request.PreferredUserName;
        if (string.IsNullOrWhiteSpace(candidate) && !string.IsNullOrWhiteSpace(request.Email))
        {
            var at = request.Email.IndexOf('@', StringComparison.Ordinal);
            candidate = at > 0 ? request.Email[..at] : request.Email;
        }

        if (string.IsNullOrWhiteSpace(candidate))
        {
            candidate = "sso-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(request.Issuer + "|" + request.Subject)))[..10].ToLowerInvariant();
        }

        var baseName = candidate.Trim();
        // The name is cut to 61 characters, so the longest suffix "-19" still fits within 64.
        if (baseName.Length > MaxUserNameLength - 3)
        {
            baseName = baseName[..(MaxUserNameLength - 3)];
        }

        LorrirexUser? created = null;
        using (_registrationGate is null ? null : await _registrationGate.EnterAsync(cancellationToken).ConfigureAwait(false))
        {
            // Tries the base name, then base-1 up to base-19, which is at most 20 names. Reserved
            // admin names are skipped.
            for (var attempt = 0; attempt < 20 && created is null; attempt++)
            {
                var userName = attempt == 0 ? baseName : baseName + "-" + attempt.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (IsReservedAdminUserName(userName))
                {
                    continue;
                }

                var userId = CreateUserId(userName);
                var byName = await _userStore.GetUserByUserNameAsync(userName, cancellationToken).ConfigureAwait(false);
                // Both the name and its derived id must be free, matching the rule in
                // RegisterAsync.
                if (byName is null && await _userStore.GetUserAsync(userId, cancellationToken).ConfigureAwait(false) is null)
                {
                    var displayName = string.IsNullOrWhiteSpace(request.DisplayName) ? userName : request.DisplayName.Trim();
                    if (displayName.Length > MaxDisplayNameLength)
                    {
                        // An over-long display name is truncated to 64 characters rather than
                        // rejected.
                        displayName = displayName[..MaxDisplayNameLength];
                    }

                    created = LorrirexUser.Create(displayName, userName, request.Email, userId);
                    await _userStore.SaveUserAsync(created, cancellationToken).ConfigureAwait(false);
                }
            }

            if (created is null)
            {
                // If all 20 names are taken, nothing is saved and no link is written.
                throw new LorrirexAuthException("Could not derive a unique user name for the SSO account.");
            }

            // The null-forgiving operator holds because LoginExternalAsync has already returned
            // when this store is null. The link is saved inside the gate, right after the user.
            await _externalIdentityStore!.SaveAsync(new ExternalIdentityLink(request.Issuer, request.Subject, created.Id, DateTimeOffset.UtcNow), cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation("Provisioned user {UserId} from external identity {Issuer}.", created.Id, request.Issuer);
        return created;
    }

    /// <summary>
    /// Unpacks the login request into the general overload below.
    /// </summary>
    private ValueTask<LorrirexDevice> ResolveDeviceAsync(LorrirexUser user, LorrirexLoginRequest request, CancellationToken cancellationToken) =>
        ResolveDeviceAsync(user, request.DeviceId, request.DeviceName, request.DevicePublicKey, cancellationToken);

    /// <summary>
    /// Reuses a stored device only when its id exists and belongs to this user; otherwise a new
    /// device with its own id is created. On reuse, the name and key change only when the new
    /// values are non-blank.
    /// </summary>
    private async ValueTask<LorrirexDevice> ResolveDeviceAsync(
        LorrirexUser user,
        string? deviceId,
        string? deviceName,
        string? devicePublicKey,
        CancellationToken cancellationToken)
    {
        LorrirexDevice? device = null;
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            var existing = await _userStore.GetDeviceAsync(deviceId, cancellationToken).ConfigureAwait(false);
            if (existing is not null && string.Equals(existing.UserId, user.Id, StringComparison.Ordinal))
            {
                device = existing with
                {
                    DisplayName = string.IsNullOrWhiteSpace(deviceName) ? existing.DisplayName : deviceName,
                    PublicKey = string.IsNullOrWhiteSpace(devicePublicKey) ? existing.PublicKey : devicePublicKey,
                    LastSeenAt = DateTimeOffset.UtcNow
                };
            }
        }

        var isNewDevice = device is null;
        if (device is null)
        {
            device = LorrirexDevice.Create(user.Id, deviceName, null) with
            {
                PublicKey = devicePublicKey,
                LastSeenAt = DateTimeOffset.UtcNow
            };
        }

        // Cached entries hold a device copy, so all of this user's entries are dropped before the
        // updated device is saved.
        _tokenCache.InvalidateUser(user.Id);
        await _userStore.SaveDeviceAsync(device, cancellationToken).ConfigureAwait(false);
        if (isNewDevice)
        {
            await AuditAsync(AuditActions.DeviceRegistered, user.Id, device.Id, null, null, cancellationToken).ConfigureAwait(false);
        }

        return device;
    }

    /// <summary>
    /// Returns the raw tokens to the caller and stores only their hashes. Without a session store,
    /// no refresh token or session id is issued.
    /// </summary>
    private async ValueTask<LorrirexAuthResponse> IssueTokenAsync(LorrirexUser user, LorrirexDevice device, CancellationToken cancellationToken)
    {
        var accessToken = CreateToken();
        var accessTokenHash = LorrirexTokenHash.Compute(accessToken);
        var issuedAt = DateTimeOffset.UtcNow;
        var expiresAt = issuedAt.Add(_options.ResolveAccessTokenLifetime());
        var record = new LorrirexTokenRecord(accessTokenHash, user.Id, device.Id, issuedAt, expiresAt);
        await _tokenStore.SaveAsync(record, cancellationToken).ConfigureAwait(false);

        if (_sessionStore is null)
        {
            return new LorrirexAuthResponse(accessToken, expiresAt, user, device);
        }

        var refreshToken = CreateToken();
        // The session id is a new GUID written as 32 hex digits with no hyphens.
        var sessionId = Guid.NewGuid().ToString("N");
        // A zero or negative refresh lifetime is raised to 1 day.
        var refreshLifetimeDays = Math.Max(1, _options.RefreshTokenLifetimeDays);
        var session = new LorrirexAuthSession
        {
            SessionId = sessionId,
            UserId = user.Id,
            DeviceId = device.Id,
            DeviceName = device.DisplayName,
            RefreshTokenHash = LorrirexTokenHash.Compute(refreshToken),
            AccessTokenHash = accessTokenHash,
            CreatedAt = issuedAt,
            LastSeenAt = issuedAt,
            RefreshExpiresAt = issuedAt.AddDays(refreshLifetimeDays)
        };

        await _sessionStore.SaveAsync(session, cancellationToken).ConfigureAwait(false);
        return new LorrirexAuthResponse(accessToken, expiresAt, user, device)
        {
            RefreshToken = refreshToken,
            SessionId = sessionId
        };
    }

    /// <summary>
    /// Called from RefreshAsync while the session gate is held. It moves the current refresh hash
    /// into PreviousRefreshTokenHash and stamps SupersededAt, which RefreshAsync uses for the grace
    /// window and reuse detection. Only one previous hash is kept.
    /// </summary>
    private async ValueTask<LorrirexAuthResponse> RotateAsync(
        LorrirexAuthSession session,
        LorrirexUser user,
        LorrirexDevice device,
        DateTimeOffset now,
        string? remoteAddress,
        CancellationToken cancellationToken)
    {
        var accessToken = CreateToken();
        var refreshToken = CreateToken();
        var accessTokenHash = LorrirexTokenHash.Compute(accessToken);
        var expiresAt = now.Add(_options.ResolveAccessTokenLifetime());

        var rotated = session with
        {
            PreviousRefreshTokenHash = session.RefreshTokenHash,
            SupersededAt = now,
            RefreshTokenHash = LorrirexTokenHash.Compute(refreshToken),
            AccessTokenHash = accessTokenHash,
            LastSeenAt = now
        };

        // The old access token is removed from the cache and the store first, so it stops
        // validating once the refresh succeeds.
        _tokenCache.Remove(session.AccessTokenHash);
        await _tokenStore.DeleteAsync(session.AccessTokenHash, cancellationToken).ConfigureAwait(false);

        // The session is saved before the new token record, so any session lookup by the new
        // access-token hash already finds it.
        await _sessionStore!.SaveAsync(rotated, cancellationToken).ConfigureAwait(false);
        await _tokenStore.SaveAsync(new LorrirexTokenRecord(accessTokenHash, user.Id, device.Id, now, expiresAt), cancellationToken).ConfigureAwait(false);
        await AuditAsync(AuditActions.TokenRefreshed, user.Id, session.SessionId, null, remoteAddress, cancellationToken).ConfigureAwait(false);
        LorrirexMetrics.AuthRefreshes.Add(1);

        return new LorrirexAuthResponse(accessToken, expiresAt, user, device)
        {
            RefreshToken = refreshToken,
            SessionId = session.SessionId
        };
    }

    /// <summary>
    /// The ordinal hash is cast to uint so a negative value still gives a valid index; -7 becomes
    /// 57. The gates are not reentrant, so acquiring a second gate while already holding one on the
    /// same stripe would wait forever.
    /// </summary>
    private async ValueTask<IDisposable> AcquireSessionGateAsync(string sessionId, CancellationToken cancellationToken)
    {
        var stripe = unchecked((int)((uint)StringComparer.Ordinal.GetHashCode(sessionId) % SessionGateStripes));
        var gate = _sessionGates[stripe];
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new SessionGateLease(gate);
    }

    private sealed class SessionGateLease : IDisposable
    {
        private SemaphoreSlim? _gate;

        public SessionGateLease(SemaphoreSlim gate) => _gate = gate;

        /// <summary>
        /// Interlocked.Exchange makes Dispose idempotent. A second call finds null and releases
        /// nothing, so the semaphore can never be released twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();
    }

    /// <summary>
    /// Callers hold the session gate and have checked that the session store is non-null. Every
    /// cached entry of the user is dropped, not only this session's, so the user's other sessions
    /// revalidate from the stores on their next call.
    /// </summary>
    private async ValueTask RevokeSessionInternalAsync(LorrirexAuthSession session, string reason, CancellationToken cancellationToken)
    {
        var revoked = session with
        {
            RevokedAt = DateTimeOffset.UtcNow,
            RevokedReason = reason
        };

        _tokenCache.InvalidateUser(session.UserId);
        await _sessionStore!.SaveAsync(revoked, cancellationToken).ConfigureAwait(false);
        await _tokenStore.DeleteAsync(session.AccessTokenHash, cancellationToken).ConfigureAwait(false);
        // The cache is cleared again after the awaited writes. This removes any entry that a
        // concurrent validation repopulated in between.
        _tokenCache.InvalidateUser(session.UserId);
    }

    /// <summary>
    /// Uses the configured minimum when it is above zero, otherwise 8. For example, a user named
    /// "longusername" cannot use "LongUserName", because the comparison ignores case.
    /// </summary>
    private void ValidatePasswordPolicy(string userName, string password)
    {
        var minLength = _options.MinPasswordLength > 0 ? _options.MinPasswordLength : MinPasswordLength;
        if (string.IsNullOrEmpty(password) || password.Length < minLength)
        {
            throw new LorrirexAuthException($"Password must be at least {minLength} characters long.");
        }

        if (string.Equals(userName, password, StringComparison.OrdinalIgnoreCase))
        {
            throw new LorrirexAuthException("Password must not match the user name.");
        }

        if (CommonPasswords.IsCommon(password))
        {
            throw new LorrirexAuthException("Password is too common; choose a stronger password.");
        }
    }

    /// <summary>
    /// Audit writes do nothing when no log is configured, so callers can await them
    /// unconditionally.
    /// </summary>
    private ValueTask AuditAsync(string action, string? actorUserId, string? target, string? detail, string? remoteAddress, CancellationToken cancellationToken)
    {
        if (_auditLog is null)
        {
            return ValueTask.CompletedTask;
        }

        return _auditLog.AppendAsync(new AuditEvent(DateTimeOffset.UtcNow, action, actorUserId, target, detail, remoteAddress), cancellationToken);
    }

    /// <summary>
    /// Uses base64url characters with the padding removed, so tokens can travel in URLs and headers
    /// without escaping.
    /// </summary>
    private static string CreateToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(TokenSizeBytes))
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');

    /// <summary>
    /// Derives the 32-byte PBKDF2-HMAC-SHA256 hash from the salt and iteration count given by the
    /// caller.
    /// </summary>
    private static byte[] HashPassword(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, HashSizeBytes);

    /// <summary>
    /// Each save draws a fresh salt, even when the password is unchanged. The iteration count is
    /// stored with the hash and salt so that VerifyPassword repeats the same work.
    /// </summary>
    private ValueTask SavePasswordAsync(string userId, string password, CancellationToken cancellationToken)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSizeBytes);
        var hash = HashPassword(password, salt, Pbkdf2Iterations);
        return _credentialStore.SaveAsync(
            new LorrirexCredentialRecord(userId, Convert.ToBase64String(hash), Convert.ToBase64String(salt), Pbkdf2Iterations),
            cancellationToken);
    }

    private static bool VerifyPassword(LorrirexCredentialRecord credential, string password)
    {
        var salt = Convert.FromBase64String(credential.SaltBase64);
        var expected = Convert.FromBase64String(credential.PasswordHashBase64);
        var actual = HashPassword(password, salt, credential.Iterations);
        // The comparison time does not depend on where the bytes differ, and a stored hash of a
        // different length simply fails to match.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// Lowercases the trimmed name, replaces every non-letter, non-digit character with '-', then
    /// trims the dashes, so "Bob.Smith!" becomes "bob-smith". Non-ASCII letters are kept. A name
    /// with no letters or digits gets a random GUID, so its id differs on every call and the
    /// id-based collision and reservation checks cannot match it.
    /// </summary>
    private static string CreateUserId(string userName)
    {
        var normalized = new string(userName.Trim().ToLowerInvariant().Select(character =>
            char.IsLetterOrDigit(character) ? character : '-').ToArray());

        normalized = normalized.Trim('-');
        return string.IsNullOrWhiteSpace(normalized) ? Guid.NewGuid().ToString("N") : normalized;
    }
}
