/*
 * Wraps a server's HTTP API (auth, admin, contacts, conversations, messages, files, presence) in
 * typed async calls. Most public methods build a relative path and query string and pass it to
 * CreateRequest. CreateRequest resolves the path against the normalized BaseAddress and attaches
 * the current AccessToken as a bearer header, plus a client version header. JSON calls go through
 * GetAsync, PostAsync or SendJsonAsync into ReadRequiredAsync, where EnsureSuccessAsync turns
 * failure statuses into typed exceptions before the body is deserialized with one shared set of
 * web JSON options. BaseAddress must be set before any call, and AccessToken is read at send time,
 * so changing it affects every later request. The OIDC config, server config and refresh calls
 * build their requests directly and send neither header.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;

namespace Lorrirex;

/// <summary>
/// Holds no per-request state beyond BaseAddress and AccessToken; every call builds and disposes
/// its own request and response, and the injected HttpClient is never disposed here.
/// </summary>
public sealed class LorrirexApiClient
{
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read,
    /// so anonymous payloads such as new { refreshToken } go out as "refreshToken". Every serialize
    /// and deserialize in this class uses this one instance.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Appends name=value only when the value has visible text; the value is trimmed and then
    /// percent-escaped. For example, (" login ") becomes "action=login", while null, "" or "  " add
    /// nothing.
    /// </summary>
    private static void AddStringFilter(string name, string? value, List<string> query)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            query.Add($"{name}={Uri.EscapeDataString(value.Trim())}");
        }
    }

    /// <summary>
    /// Supplied by the caller and only used for SendAsync; its own BaseAddress is copied once in
    /// the constructor and not read again.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Kept with a trailing slash by the BaseAddress setter, so ResolveUri can append relative
    /// paths under it rather than replacing its last segment.
    /// </summary>
    private Uri? _baseAddress;
    /// <summary>
    /// Added to every request made by CreateRequest, but not to the OIDC config, server config or
    /// refresh requests, which are built without it.
    /// </summary>
    public const string ClientVersionHeader = "X-Lorrirex-Client-Version";

    public LorrirexApiClient(HttpClient httpClient)
    {
        // The HttpClient's BaseAddress may be null here; BaseAddress then stays null and every
        // call throws from ResolveUri until a base address is assigned.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        BaseAddress = httpClient.BaseAddress;
    }

    public Uri? BaseAddress
    {
        get => _baseAddress;
        // Assigning null clears the address; any other value goes through NormalizeBaseAddress, so
        // a relative URI throws ArgumentException at assignment time rather than on the first
        // request.
        set => _baseAddress = value is null ? null : NormalizeBaseAddress(value);
    }

    /// <summary>
    /// Read at send time by CreateRequest and CreateWebSocketUri, so replacing it after a refresh
    /// takes effect on the next call without rebuilding the client. A null or whitespace value
    /// means requests go out without an Authorization header.
    /// </summary>
    public string? AccessToken { get; set; }

    /// <summary>
    /// Builds the WebSocket URI for the bootstrap pipe. Takes the current access token,
    /// so each reconnect gets a fresh one (handles rotation between reconnects).
    /// </summary>
    public Uri CreateWebSocketUri(long afterSequence)
    {
        // The socket cannot carry a bearer header here, so the token travels in the query string
        // instead and a missing token fails fast.
        var token = AccessToken ?? throw new InvalidOperationException("Access token is not set.");
        // afterSequence lets the server resume the stream after the last sequence the caller
        // already holds.
        var uri = ResolveUri($"api/v1/socket?access_token={Uri.EscapeDataString(token)}&afterSequence={afterSequence}");
        var builder = new UriBuilder(uri)
        {
            Scheme = uri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws"
        };
        return builder.Uri;
    }

    public async ValueTask<LorrirexOidcConfigResponse> GetOidcConfigAsync(CancellationToken cancellationToken = default)
    {
        // Built directly rather than through CreateRequest, so no bearer or version header is sent
        // for this anonymous lookup.
        using var request = new HttpRequestMessage(HttpMethod.Get, ResolveUri("api/v1/auth/oidc/config"));
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A server without this endpoint is read as OIDC disabled with no provider, instead of
        // raising an error.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new LorrirexOidcConfigResponse(false, null);
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // A JSON body of literal null also falls back to the disabled result.
        return await response.Content.ReadFromJsonAsync<LorrirexOidcConfigResponse>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? new LorrirexOidcConfigResponse(false, null);
    }

    public async ValueTask<LorrirexServerConfigResponse> GetServerConfigAsync(CancellationToken cancellationToken = default)
    {
        // Anonymous request like the OIDC config call: no bearer or version header.
        using var request = new HttpRequestMessage(HttpMethod.Get, ResolveUri("api/v1/auth/config"));
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // When the combined config endpoint is missing, the answer is assembled from the older
            // OIDC-only endpoint, which itself turns its own 404 into "disabled".
            var legacy = await GetOidcConfigAsync(cancellationToken).ConfigureAwait(false);
            // Only the OIDC enabled flag and provider come from the server; the remaining three
            // fields are fixed values, the same ones used for an empty body below.
            return new LorrirexServerConfigResponse(true, legacy.Enabled, legacy.Provider, 8, false);
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<LorrirexServerConfigResponse>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? new LorrirexServerConfigResponse(true, false, null, 8, false);
    }

    /// <summary>
    /// Produces a URI to open in a browser rather than sending a request. With a challenge "abc",
    /// the query is
    /// "redirect_uri=&lt;escaped&gt;&amp;code_challenge=abc&amp;code_challenge_method=S256"; the
    /// method is always S256, so the caller must pass the already hashed PKCE challenge. Without a
    /// challenge only redirect_uri is sent.
    /// </summary>
    public Uri CreateOidcStartUri(string clientRedirectUri, string? codeChallenge = null) =>
        ResolveUri(
            $"api/v1/auth/oidc/start?redirect_uri={Uri.EscapeDataString(clientRedirectUri)}" +
            (string.IsNullOrEmpty(codeChallenge)
                ? string.Empty
                : $"&code_challenge={Uri.EscapeDataString(codeChallenge)}&code_challenge_method=S256"));

    /// <summary>
    /// Sent through CreateRequest, so an AccessToken set at this point is also attached.
    /// </summary>
    public ValueTask<LorrirexAuthResponse> ExchangeOidcCodeAsync(LorrirexOidcExchangeRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<LorrirexOidcExchangeRequest, LorrirexAuthResponse>("api/v1/auth/oidc/exchange", request, cancellationToken);

    /// <summary>
    /// Returns the full settings object that UpdateGlobalSettingsAsync expects back as a whole
    /// replacement.
    /// </summary>
    public ValueTask<LorrirexGlobalSettings> GetGlobalSettingsAsync(CancellationToken cancellationToken = default) =>
        GetAsync<LorrirexGlobalSettings>("api/v1/admin/settings", cancellationToken);

    /// <summary>One-step partial settings change — no fetch-then-PUT dance.</summary>
    public ValueTask<LorrirexGlobalSettings> PatchGlobalSettingsAsync(
        LorrirexGlobalSettingsPatch patch, CancellationToken cancellationToken = default) =>
        SendJsonAsync<LorrirexGlobalSettingsPatch, LorrirexGlobalSettings>(HttpMethod.Patch, "api/v1/admin/settings", patch, cancellationToken);

    /// <summary>
    /// Plain authenticated GET; failures surface through EnsureSuccessAsync like every GetAsync
    /// call.
    /// </summary>
    public ValueTask<LorrirexAdminOverview> GetAdminOverviewAsync(CancellationToken cancellationToken = default) =>
        GetAsync<LorrirexAdminOverview>("api/v1/admin/overview", cancellationToken);

    public ValueTask<LorrirexAdminUserPage> QueryAdminUsersAsync(
        string? search,
        UserStatus? status,
        LorrirexRole? role,
        bool sortByCreated,
        bool descending,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        // page and pageSize are always sent and formatted with the invariant culture, so digits
        // never pick up locale-specific characters. Filters are appended only when set, for
        // example search " ann lee ", page 1, pageSize 20, sortByCreated true gives
        // "page=1&pageSize=20&q=ann%20lee&sort=created".
        var query = new List<string>
        {
            $"page={page.ToString(CultureInfo.InvariantCulture)}",
            $"pageSize={pageSize.ToString(CultureInfo.InvariantCulture)}"
        };
        if (!string.IsNullOrWhiteSpace(search))
        {
            query.Add($"q={Uri.EscapeDataString(search.Trim())}");
        }

        if (status is not null)
        {
            // The enum is written by its name through interpolation, and the name is not escaped.
            query.Add($"status={status}");
        }

        if (role is not null)
        {
            query.Add($"role={role}");
        }

        if (sortByCreated)
        {
            // Without this flag no sort key is sent and the server's default ordering applies;
            // likewise dir=desc is only sent when descending is true.
            query.Add("sort=created");
        }

        if (descending)
        {
            query.Add("dir=desc");
        }

        return GetAsync<LorrirexAdminUserPage>($"api/v1/admin/users?{string.Join('&', query)}", cancellationToken);
    }

    /// <summary>
    /// The id is escaped as a single path segment, so a slash inside it cannot change the route.
    /// </summary>
    public ValueTask<LorrirexAdminUserDetail> GetAdminUserAsync(string userId, CancellationToken cancellationToken = default) =>
        GetAsync<LorrirexAdminUserDetail>($"api/v1/admin/users/{Uri.EscapeDataString(userId)}", cancellationToken);

    public async ValueTask AdminRevokeSessionAsync(string userId, string sessionId, CancellationToken cancellationToken = default)
    {
        // No body is sent on this POST; success is all that is checked and the response body is
        // ignored.
        using var request = CreateRequest(HttpMethod.Post, $"api/v1/admin/users/{Uri.EscapeDataString(userId)}/sessions/{Uri.EscapeDataString(sessionId)}/revoke");
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask AdminRevokeAllSessionsAsync(string userId, CancellationToken cancellationToken = default)
    {
        // Same shape as the single-session revoke, keyed only by user.
        using var request = CreateRequest(HttpMethod.Post, $"api/v1/admin/users/{Uri.EscapeDataString(userId)}/sessions/revoke-all");
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Filtered, cursored audit page; `NextCursor` null on the last page.</summary>
    public ValueTask<LorrirexAdminAuditPage> QueryAdminAuditAsync(
        string? action, string? actorUserId, string? target, string? cursor, int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // limit is always present; the four filters go through AddStringFilter, so each is trimmed
        // and skipped when blank. The cursor from a previous page's NextCursor is passed back
        // verbatim apart from trimming.
        var query = new List<string> { $"limit={limit.ToString(CultureInfo.InvariantCulture)}" };
        AddStringFilter("action", action, query); AddStringFilter("actor", actorUserId, query);
        AddStringFilter("target", target, query); AddStringFilter("cursor", cursor, query);
        return GetAsync<LorrirexAdminAuditPage>($"api/v1/admin/audit?{string.Join('&', query)}", cancellationToken);
    }

    /// <summary>
    /// Reads the current elevation state without changing it; ElevateAsync posts a password to the
    /// same path.
    /// </summary>
    public ValueTask<LorrirexElevation> GetElevationAsync(CancellationToken cancellationToken = default) =>
        GetAsync<LorrirexElevation>("api/v1/admin/elevate", cancellationToken);

    /// <summary>
    /// The password goes in a JSON body. A later 403 carrying "reauth-required" from
    /// EnsureSuccessAsync is the signal to call this again.
    /// </summary>
    public ValueTask<LorrirexElevation> ElevateAsync(string password, CancellationToken cancellationToken = default) =>
        PostAsync<LorrirexElevateRequest, LorrirexElevation>("api/v1/admin/elevate", new(password), cancellationToken);

    /// <summary>
    /// PUT replaces the whole settings object, so fields left at defaults in the argument are sent
    /// as such; PatchGlobalSettingsAsync sends only a partial change.
    /// </summary>
    public ValueTask<LorrirexGlobalSettings> UpdateGlobalSettingsAsync(
        LorrirexGlobalSettings settings,
        CancellationToken cancellationToken = default) =>
        SendJsonAsync<LorrirexGlobalSettings, LorrirexGlobalSettings>(HttpMethod.Put, "api/v1/admin/settings", settings, cancellationToken);

    /// <summary>
    /// The role is sent as its enum name string, not as a number.
    /// </summary>
    public ValueTask<LorrirexUser> SetUserRoleAsync(string userId, LorrirexRole role, CancellationToken cancellationToken = default) =>
        PostAsync<object, LorrirexUser>(
            $"api/v1/admin/users/{Uri.EscapeDataString(userId)}/role",
            new { role = role.ToString() },
            cancellationToken);

    /// <summary>
    /// Returns tokens; the caller is responsible for storing the access token in AccessToken
    /// afterwards.
    /// </summary>
    public ValueTask<LorrirexAuthResponse> RegisterAsync(LorrirexRegisterRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<LorrirexRegisterRequest, LorrirexAuthResponse>("api/v1/auth/register", request, cancellationToken);

    public ValueTask<LorrirexAuthResponse> LoginAsync(LorrirexLoginRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<LorrirexLoginRequest, LorrirexAuthResponse>("api/v1/auth/login", request, cancellationToken);

    /// <summary>Refreshes tokens; null if the refresh token is definitively invalid (401). Throws on network/other errors.</summary>
    public async ValueTask<LorrirexAuthResponse?> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        // Built directly rather than through CreateRequest, so an expired access token is not
        // attached; the refresh token travels in the JSON body as "refreshToken".
        using var request = new HttpRequestMessage(HttpMethod.Post, ResolveUri("api/v1/auth/refresh"))
        {
            Content = JsonContent.Create(new { refreshToken }, options: JsonOptions)
        };
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var error = await TryReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
            // A missing, unparsable or blank error body leaves message null.
            var message = string.IsNullOrWhiteSpace(error?.Error) ? null : error.Error;
            // A 401 without a readable error message is not treated as a rejection and falls
            // through to the throw below, so a bare 401 (for example from a proxy) keeps the
            // refresh token usable.
            if (response.StatusCode == HttpStatusCode.Unauthorized && message is not null)
            {
                // Explicit rejection from the server — refresh token definitively invalid.
                return null;
            }

            // Unlike EnsureSuccessAsync, this exception carries the HTTP status code, so callers
            // can tell a 500 from a 503.
            throw new HttpRequestException(
                message ?? $"Token refresh failed: the Lorrirex server returned {(int)response.StatusCode}.",
                null,
                response.StatusCode);
        }

        // A body of literal null is reported as an error rather than as the null that means
        // "invalid token".
        return await response.Content.ReadFromJsonAsync<LorrirexAuthResponse>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new HttpRequestException("The Lorrirex server returned an empty refresh response.");
    }

    public async ValueTask LogoutAsync(CancellationToken cancellationToken = default)
    {
        // The response status is not checked, so a failed logout raises nothing; only transport
        // errors and cancellation propagate.
        using var request = CreateRequest(HttpMethod.Post, "api/v1/auth/logout");
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Also the response type of most conversation mutations below, which return the caller's
    /// refreshed conversation state.
    /// </summary>
    public ValueTask<LorrirexBootstrapResponse> GetBootstrapAsync(CancellationToken cancellationToken = default) =>
        GetAsync<LorrirexBootstrapResponse>("api/v1/bootstrap", cancellationToken);

    /// <summary>
    /// Deserialized as a read-only list; an empty JSON array gives an empty list, a literal null
    /// throws from ReadRequiredAsync.
    /// </summary>
    public ValueTask<IReadOnlyList<LorrirexIceServer>> GetIceServersAsync(CancellationToken cancellationToken = default) =>
        GetAsync<IReadOnlyList<LorrirexIceServer>>("api/v1/rtc/ice-servers", cancellationToken);

    public ValueTask<IReadOnlyList<LorrirexMessageRecord>> ListMessagesForConversationAsync(
        string conversationId,
        long afterSequence = 0,
        long? beforeSequence = null,
        int maxCount = 100,
        CancellationToken cancellationToken = default)
    {
        // afterSequence and maxCount are always sent, beforeSequence only when given. For example,
        // ("c1", 10, 50, 20) gives
        // "conversations/c1/messages?afterSequence=10&maxCount=20&beforeSequence=50".
        var uri = $"api/v1/conversations/{Uri.EscapeDataString(conversationId)}/messages" +
                  $"?afterSequence={afterSequence}&maxCount={maxCount}" +
                  (beforeSequence is null ? "" : $"&beforeSequence={beforeSequence}");
        return GetAsync<IReadOnlyList<LorrirexMessageRecord>>(uri, cancellationToken);
    }

    public ValueTask<IReadOnlyList<LorrirexContactEntry>> ListContactsAsync(CancellationToken cancellationToken = default) =>
        GetAsync<IReadOnlyList<LorrirexContactEntry>>("api/v1/contacts", cancellationToken);

    /// <summary>
    /// The sync request and response shapes are defined elsewhere; this call only posts and
    /// deserializes them.
    /// </summary>
    public ValueTask<LorrirexSyncResponse> SyncAsync(LorrirexSyncRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<LorrirexSyncRequest, LorrirexSyncResponse>("api/v1/sync", request, cancellationToken);

    /// <summary>Opaquely-cursored directory page; "" query = recent users.</summary>
    public ValueTask<LorrirexDirectoryPage> GetDirectoryAsync(
        string? query, string? cursor = null, int limit = 50, CancellationToken cancellationToken = default)
    {
        // A whitespace-only query is left out entirely, so it behaves the same as null or "".
        var uri = $"api/v1/directory?limit={limit.ToString(CultureInfo.InvariantCulture)}";
        if (!string.IsNullOrWhiteSpace(query))
        {
            // The query is trimmed before escaping, for example " bo b " becomes "q=bo%20b".
            uri += $"&q={Uri.EscapeDataString(query.Trim())}";
        }

        if (!string.IsNullOrEmpty(cursor))
        {
            // Unlike the audit cursor, this cursor is escaped but not trimmed, so it is sent
            // exactly as the previous page returned it.
            uri += $"&cursor={Uri.EscapeDataString(cursor)}";
        }

        return GetAsync<LorrirexDirectoryPage>(uri, cancellationToken);
    }

    /// <summary>Batch presence query for a chosen ID set (bounded server-side); not-permitted IDs are omitted.</summary>
    public ValueTask<LorrirexPresenceSnapshot> QueryPresenceAsync(
        IReadOnlyList<string> userIds,
        CancellationToken cancellationToken = default) =>
        PostAsync<LorrirexPresenceQuery, LorrirexPresenceSnapshot>("api/v1/presence/query", new LorrirexPresenceQuery(userIds), cancellationToken);

    /// <summary>A permitted user's raw avatar bytes; null when the user has no avatar. `version` is the AvatarUrl query value.</summary>
    public async ValueTask<byte[]?> GetUserAvatarAsync(string userId, string version, CancellationToken cancellationToken = default)
    {
        // version only forms part of the query string, so a changed version produces a different
        // URL for the same user.
        using var request = CreateRequest(HttpMethod.Get, $"api/v1/users/{Uri.EscapeDataString(userId)}/avatar?v={Uri.EscapeDataString(version)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // 404 means "no avatar" here and returns null; other failures still throw through
        // EnsureSuccessAsync.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // The whole image is buffered in memory.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Contacts are requested by user name, while accept, block and remove below take a user id.
    /// </summary>
    public ValueTask<LorrirexContactEntry> RequestContactAsync(string userName, CancellationToken cancellationToken = default) =>
        PostAsync<LorrirexContactRequest, LorrirexContactEntry>("api/v1/contacts", new LorrirexContactRequest(userName), cancellationToken);

    /// <summary>
    /// An empty JSON object is sent so the POST has a JSON body.
    /// </summary>
    public ValueTask<LorrirexContactEntry> AcceptContactAsync(string userId, CancellationToken cancellationToken = default) =>
        PostAsync<object, LorrirexContactEntry>($"api/v1/contacts/{Uri.EscapeDataString(userId)}/accept", new { }, cancellationToken);

    public ValueTask<LorrirexContactEntry> BlockContactAsync(string userId, CancellationToken cancellationToken = default) =>
        PostAsync<object, LorrirexContactEntry>($"api/v1/contacts/{Uri.EscapeDataString(userId)}/block", new { }, cancellationToken);

    public async ValueTask RemoveContactAsync(string userId, CancellationToken cancellationToken = default)
    {
        // A DELETE with no body; only success is checked.
        using var request = CreateRequest(HttpMethod.Delete, $"api/v1/contacts/{Uri.EscapeDataString(userId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the bootstrap shape so the new conversation can be merged with the caller's current
    /// state.
    /// </summary>
    public ValueTask<LorrirexBootstrapResponse> CreateConversationAsync(LorrirexConversationCreateRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<LorrirexConversationCreateRequest, LorrirexBootstrapResponse>("api/v1/conversations", request, cancellationToken);

    /// <summary>
    /// Both the route and the result mirror the other participant calls; the invite details travel
    /// in the request body.
    /// </summary>
    public ValueTask<LorrirexBootstrapResponse> InviteParticipantAsync(
        string conversationId,
        LorrirexParticipantInviteRequest request,
        CancellationToken cancellationToken = default) =>
        PostAsync<LorrirexParticipantInviteRequest, LorrirexBootstrapResponse>(
            $"api/v1/conversations/{Uri.EscapeDataString(conversationId)}/participants",
            request,
            cancellationToken);

    /// <summary>
    /// Removes a participant (admins may remove others; anyone may leave by targeting themselves).
    /// The response is the caller's remaining conversations — a self-leave means the conversation
    /// is no longer among them and must be dropped locally.
    /// </summary>
    public async ValueTask<LorrirexBootstrapResponse> RemoveParticipantAsync(
        string conversationId,
        string userId,
        CancellationToken cancellationToken = default)
    {
        // No body is sent; the server's reply is the caller's updated conversation set.
        using var request = CreateRequest(
            HttpMethod.Delete,
            $"api/v1/conversations/{Uri.EscapeDataString(conversationId)}/participants/{Uri.EscapeDataString(userId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadRequiredAsync<LorrirexBootstrapResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// PUT with a body whose single property is "role"; how the enum value is written depends on
    /// the serializer options and the enum type.
    /// </summary>
    public ValueTask<LorrirexBootstrapResponse> UpdateParticipantRoleAsync(
        string conversationId,
        string userId,
        ConversationRole role,
        CancellationToken cancellationToken = default) =>
        SendJsonAsync<object, LorrirexBootstrapResponse>(
            HttpMethod.Put,
            $"api/v1/conversations/{Uri.EscapeDataString(conversationId)}/participants/{Uri.EscapeDataString(userId)}/role",
            new { role },
            cancellationToken);

    /// <summary>
    /// A separate POST route from RemoveParticipantAsync with the caller's own id; both return the
    /// caller's remaining conversations.
    /// </summary>
    public ValueTask<LorrirexBootstrapResponse> LeaveConversationAsync(string conversationId, CancellationToken cancellationToken = default) =>
        PostAsync<object, LorrirexBootstrapResponse>($"api/v1/conversations/{Uri.EscapeDataString(conversationId)}/leave", new { }, cancellationToken);

    public async ValueTask<LorrirexBootstrapResponse> DeleteConversationAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        // DELETE with no body, yet a bootstrap body is still required in the reply, and an empty
        // reply throws from ReadRequiredAsync.
        using var request = CreateRequest(HttpMethod.Delete, $"api/v1/conversations/{Uri.EscapeDataString(conversationId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadRequiredAsync<LorrirexBootstrapResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// PATCH carries only the fields set in the update request.
    /// </summary>
    public ValueTask<LorrirexBootstrapResponse> UpdateConversationAsync(
        string conversationId,
        LorrirexConversationUpdateRequest request,
        CancellationToken cancellationToken = default) =>
        SendJsonAsync<LorrirexConversationUpdateRequest, LorrirexBootstrapResponse>(
            HttpMethod.Patch,
            $"api/v1/conversations/{Uri.EscapeDataString(conversationId)}",
            request,
            cancellationToken);

    /// <summary>
    /// Both passwords go in one JSON body as "currentPassword" and "newPassword"; the result lists
    /// the sessions the server revoked.
    /// </summary>
    public ValueTask<LorrirexRevokedSessionsResponse> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default) =>
        PostAsync<object, LorrirexRevokedSessionsResponse>("api/v1/auth/password", new
        {
            currentPassword,
            newPassword
        }, cancellationToken);

    public async ValueTask<LorrirexBootstrapResponse> SetPinnedAsync(string conversationId, string messageId, bool pinned, CancellationToken cancellationToken = default)
    {
        // Pin and unpin share one route and differ only in method.
        var uri = $"api/v1/conversations/{Uri.EscapeDataString(conversationId)}/pins/{Uri.EscapeDataString(messageId)}";
        if (pinned)
        {
            // Pinning is a PUT with an empty JSON object; unpinning below is a DELETE with no
            // body. Both require a bootstrap body back.
            return await SendJsonAsync<object, LorrirexBootstrapResponse>(HttpMethod.Put, uri, new { }, cancellationToken).ConfigureAwait(false);
        }

        using var request = CreateRequest(HttpMethod.Delete, uri);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadRequiredAsync<LorrirexBootstrapResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<IReadOnlyList<LorrirexMessageRecord>> SearchMessagesAsync(
        string query,
        string? conversationId = null,
        int maxCount = 50,
        long? beforeSequence = null,
        CancellationToken cancellationToken = default)
    {
        // The search text is escaped but not trimmed, and an empty query is still sent as "q=".
        // maxCount is sent under the name "limit".
        var uri = $"api/v1/messages/search?q={Uri.EscapeDataString(query)}&limit={maxCount}" +
                  (conversationId is null ? "" : $"&conversationId={Uri.EscapeDataString(conversationId)}") +
                  (beforeSequence is null ? "" : $"&beforeSequence={beforeSequence}");
        return GetAsync<IReadOnlyList<LorrirexMessageRecord>>(uri, cancellationToken);
    }

    /// <summary>
    /// Returns the caller's own sessions; the admin variants go through the admin user routes
    /// instead.
    /// </summary>
    public ValueTask<IReadOnlyList<LorrirexSessionInfo>> ListSessionsAsync(CancellationToken cancellationToken = default) =>
        GetAsync<IReadOnlyList<LorrirexSessionInfo>>("api/v1/auth/sessions", cancellationToken);
    /// <summary>
    /// Returns false on 404 (session already gone or unknown) and true on success; any other
    /// failure throws.
    /// </summary>
    public async ValueTask<bool> RevokeSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Delete, $"api/v1/auth/sessions/{Uri.EscapeDataString(sessionId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Posts an empty JSON object; the response reports which sessions were revoked.
    /// </summary>
    public ValueTask<LorrirexRevokedSessionsResponse> RevokeAllSessionsAsync(CancellationToken cancellationToken = default) =>
        PostAsync<object, LorrirexRevokedSessionsResponse>("api/v1/auth/revoke-all", new { }, cancellationToken);

    /// <summary>
    /// The status is sent as its enum name string.
    /// </summary>
    public ValueTask<LorrirexAdminStatusResponse> AdminSetUserStatusAsync(string userId, UserStatus status, CancellationToken cancellationToken = default) =>
        PostAsync<object, LorrirexAdminStatusResponse>($"api/v1/admin/users/{Uri.EscapeDataString(userId)}/status", new
        {
            status = status.ToString()
        }, cancellationToken);

    /// <summary>
    /// The new password travels in the JSON body; the response lists the user's sessions the server
    /// revoked.
    /// </summary>
    public ValueTask<LorrirexRevokedSessionsResponse> AdminResetPasswordAsync(string userId, string newPassword, CancellationToken cancellationToken = default) =>
        PostAsync<object, LorrirexRevokedSessionsResponse>($"api/v1/admin/users/{Uri.EscapeDataString(userId)}/password", new
        {
            newPassword
        }, cancellationToken);

    public async ValueTask AdminUnlockAsync(string userId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/v1/admin/users/{Uri.EscapeDataString(userId)}/unlock");
        // An explicit empty JSON body is attached here, unlike the session revoke POSTs, which
        // send none.
        request.Content = JsonContent.Create(new { }, options: JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask MarkConversationReadAsync(string conversationId, string? lastReadMessageId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/v1/conversations/{Uri.EscapeDataString(conversationId)}/read");
        // The property is always written; with the web defaults a null id is sent as
        // "lastReadMessageId": null rather than being omitted.
        request.Content = JsonContent.Create(new
        {
            lastReadMessageId
        }, options: JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<(byte[] Bytes, string ContentType)> DownloadFileAsync(string fileId, CancellationToken cancellationToken = default)
    {
        // Rejects null, empty or whitespace ids before any request is made.
        if (string.IsNullOrWhiteSpace(fileId))
        {
            throw new ArgumentException("File id is required.", nameof(fileId));
        }

        using var request = CreateRequest(HttpMethod.Get, $"api/v1/files/{Uri.EscapeDataString(fileId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        // The whole file is buffered in memory before returning.
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // Only the media type is kept, so any charset parameter is dropped; a missing header falls
        // back to application/octet-stream.
        var contentType = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
        return (bytes, contentType);
    }

    public async ValueTask<LorrirexFileInfo> UploadFileAsync(Stream content, string fileName, string contentType, CancellationToken cancellationToken = default)
    {
        // Only the stream is checked; blank file name and content type get defaults below.
        ArgumentNullException.ThrowIfNull(content);
        using var request = CreateRequest(HttpMethod.Post, "api/v1/files");
        using var form = new MultipartFormDataContent();
        // StreamContent disposes the stream it wraps, so the caller's stream is disposed when this
        // method returns.
        using var streamContent = new StreamContent(content);
        streamContent.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        // The part is named "file"; a blank file name is sent as "file".
        form.Add(streamContent, "file", string.IsNullOrWhiteSpace(fileName) ? "file" : fileName);
        // The request takes the form as its content, and disposing the request also disposes it;
        // the separate using on the form only repeats that.
        request.Content = form;

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadRequiredAsync<LorrirexFileInfo>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Edits the caller's own profile and returns the updated user.</summary>
    public ValueTask<LorrirexUser> UpdateProfileAsync(LorrirexProfileUpdateRequest request, CancellationToken cancellationToken = default) =>
        SendJsonAsync<LorrirexProfileUpdateRequest, LorrirexUser>(HttpMethod.Put, "api/v1/me/profile", request, cancellationToken);

    /// <summary>Uploads (replaces) the caller's avatar from an in-memory image stream.</summary>
    public async ValueTask<LorrirexUser> UploadAvatarAsync(Stream content, string fileName, string contentType, CancellationToken cancellationToken = default)
    {
        // Same multipart layout as UploadFileAsync but posted to the caller's avatar route, and a
        // blank file name becomes "avatar".
        ArgumentNullException.ThrowIfNull(content);
        using var request = CreateRequest(HttpMethod.Post, "api/v1/me/avatar");
        using var form = new MultipartFormDataContent();
        // As in UploadFileAsync, the caller's stream is disposed along with this content.
        using var streamContent = new StreamContent(content);
        streamContent.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        form.Add(streamContent, "file", string.IsNullOrWhiteSpace(fileName) ? "avatar" : fileName);
        request.Content = form;

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadRequiredAsync<LorrirexUser>(response, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<LorrirexUser> RemoveAvatarAsync(CancellationToken cancellationToken = default)
    {
        // DELETE with no body; the reply must carry the updated user.
        using var request = CreateRequest(HttpMethod.Delete, "api/v1/me/avatar");
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadRequiredAsync<LorrirexUser>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared path for every GET that expects a JSON body; status checking and disposal of the
    /// response happen in ReadRequiredAsync.
    /// </summary>
    private async ValueTask<TResponse> GetAsync<TResponse>(string uri, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, uri);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadRequiredAsync<TResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Thin alias so POST call sites read shorter; all JSON bodies are written in SendJsonAsync.
    /// </summary>
    private ValueTask<TResponse> PostAsync<TRequest, TResponse>(
        string uri,
        TRequest payload,
        CancellationToken cancellationToken) =>
        SendJsonAsync<TRequest, TResponse>(HttpMethod.Post, uri, payload, cancellationToken);

    private async ValueTask<TResponse> SendJsonAsync<TRequest, TResponse>(
        HttpMethod method,
        string uri,
        TRequest payload,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(method, uri);
        // Serializes with the shared web options, so property names go out in camelCase.
        request.Content = JsonContent.Create(payload, options: JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadRequiredAsync<TResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    private Uri ResolveUri(string relativeUri)
    {
        // Every call, including the URI-only builders, throws InvalidOperationException here until
        // BaseAddress is set.
        var baseAddress = _baseAddress ?? throw new InvalidOperationException("Lorrirex server base address is not configured.");
        return new Uri(baseAddress, relativeUri);
    }

    private static Uri NormalizeBaseAddress(Uri value)
    {
        if (!value.IsAbsoluteUri)
        {
            throw new ArgumentException("The Lorrirex server address must be absolute.", nameof(value));
        }

        if (!value.AbsoluteUri.EndsWith('/'))
        {
            return new Uri(value.AbsoluteUri + "/");
        }

        return value;
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string uri)
    {
        var request = new HttpRequestMessage(method, ResolveUri(uri));
        // Whitespace-only tokens count as absent, so no empty "Bearer" header is sent.
        if (!string.IsNullOrWhiteSpace(AccessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        }

        // Added without header validation, so the value is passed through as-is.
        request.Headers.TryAddWithoutValidation(ClientVersionHeader, LorrirexVersion.Product);

        return request;
    }

    private static async ValueTask<T> ReadRequiredAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The response is disposed here even though callers also hold it in a using; it is fully
        // read before disposal.
        using (response)
        {
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            // A body of literal null becomes an InvalidOperationException, so every typed call
            // returns a non-null value or throws.
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The Lorrirex server returned an empty response.");
        }
    }

    /// <summary>
    /// Turns a non-success status into a typed exception so callers can react by kind. 401 always
    /// becomes LorrirexUnauthorizedException, even when the body has no readable error. 403 becomes
    /// LorrirexReauthRequiredException only when the error text is exactly "reauth-required". Every
    /// other failure is a plain HttpRequestException carrying the server's message, or the numeric
    /// status when there is none.
    /// </summary>
    private static async ValueTask EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The body is read only on failure; when it is not JSON, message stays null and the status
        // number is used in the text instead.
        var error = await TryReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
        var message = string.IsNullOrWhiteSpace(error?.Error) ? null : error.Error;
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new LorrirexUnauthorizedException(message);
        }

        if (response.StatusCode == HttpStatusCode.Forbidden && message == LorrirexReauthRequiredException.ErrorCode)
        {
            // message can only equal the error code when error was parsed, so the null-forgiving
            // access holds; a missing Method falls back to the password method.
            throw new LorrirexReauthRequiredException(error!.Method ?? LorrirexElevation.PasswordMethod);
        }

        // This exception carries no StatusCode, so callers can only tell failures apart by
        // message.
        throw new HttpRequestException(message ?? $"Lorrirex server returned {(int)response.StatusCode}.");
    }

    private static async ValueTask<LorrirexApiError?> TryReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // An empty body, a body that is not JSON, or a JSON null yields null instead of an
            // exception, and callers then fall back to status-based messages.
            return await response.Content.ReadFromJsonAsync<LorrirexApiError>(JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The error body shape: Error is the message or code compared in EnsureSuccessAsync, and
    /// Method names the reauthentication method for a 403.
    /// </summary>
    private sealed record LorrirexApiError(string Error, string? Method = null);
}
