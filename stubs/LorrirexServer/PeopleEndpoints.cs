// Stand-in for the Lorrirex server: own profile and avatar, the user directory, presence and contacts.
using System.Buffers.Text;
using System.Text.Json;

namespace Lorrirex.Server;

public static class PeopleEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPut("me/profile", UpdateProfileAsync);
        api.MapPost("me/avatar", SetAvatarAsync).DisableAntiforgery();
        api.MapDelete("me/avatar", (HttpContext http, ServerState state) => SaveAvatarAsync(null, http, state));
        api.MapGet("users/{userId}/avatar", GetAvatarAsync);
        api.MapGet("directory", GetDirectoryAsync);
        api.MapPost("presence/query", QueryPresenceAsync);
        api.MapGet("contacts", (HttpContext http, ServerState state) => state.ContactEntriesAsync(http.Principal().User.Id, http.RequestAborted));
        api.MapPost("contacts", RequestContactAsync);
        api.MapPost("contacts/{userId}/accept", AcceptContactAsync);
        api.MapPost("contacts/{userId}/block", (string userId, HttpContext http, ServerState state) =>
            SetContactAsync(userId, LorrirexContactState.Blocked, http, state));
        api.MapDelete("contacts/{userId}", async (string userId, HttpContext http, ServerState state) =>
        {
            await SetContactAsync(userId, null, http, state);
            return Results.NoContent();
        });
    }

    private static async Task<LorrirexUser> UpdateProfileAsync(LorrirexProfileUpdateRequest request, HttpContext http, ServerState state)
    {
        var user = await state.GetUserAsync(http.Principal().User.Id, http.RequestAborted);
        if (request.DisplayName is not null)
        {
            var displayName = request.DisplayName.Trim();
            LorrirexUser.ValidateDisplayName(displayName);
            await state.Users.SaveUserAsync(user with { DisplayName = displayName }, http.RequestAborted);
        }

        return await state.GetUserAsync(user.Id, http.RequestAborted);
    }

    private static async Task<LorrirexUser> SetAvatarAsync(IFormFile file, HttpContext http, ServerState state)
    {
        await using var content = file.OpenReadStream();
        var info = await state.Files.SaveAsync(content, file.FileName, file.ContentType, http.RequestAborted);
        return await SaveAvatarAsync(info.FileId, http, state);
    }

    /// <summary>
    /// The avatar is a blob in the file store and its id is the user's AvatarVersion, so the user
    /// record stays small and every new avatar gets a new URL. The previous blob is deleted.
    /// </summary>
    private static async Task<LorrirexUser> SaveAvatarAsync(string? fileId, HttpContext http, ServerState state)
    {
        var user = await state.GetUserAsync(http.Principal().User.Id, http.RequestAborted);
        if (user.AvatarVersion is { } previous)
        {
            await state.Files.DeleteAsync(previous, http.RequestAborted);
        }

        await state.Users.SaveUserAsync(user with { AvatarBase64 = null, AvatarVersion = fileId }, http.RequestAborted);
        return await state.GetUserAsync(user.Id, http.RequestAborted);
    }

    private static async Task<IResult> GetAvatarAsync(string userId, HttpContext http, ServerState state) =>
        await state.Users.GetUserAsync(userId, http.RequestAborted) is { AvatarVersion: { } version }
        && await state.Files.OpenReadAsync(version, http.RequestAborted) is { } avatar
            ? Results.Stream(avatar.Content, avatar.Info.ContentType)
            : LorrirexServerHost.Error(StatusCodes.Status404NotFound, "No avatar.");

    /// <summary>The cursor is the directory's keyset position, as base64url JSON.</summary>
    private static async Task<LorrirexDirectoryPage> GetDirectoryAsync(
        HttpContext http, ServerState state, int limit = 50, string? q = null, string? cursor = null)
    {
        // Invite mode hides the directory; people are found through invitations only.
        if (state.Options.DiscoveryMode == LorrirexDiscoveryMode.Invite)
        {
            return new LorrirexDirectoryPage([], null);
        }

        UserDirectoryCursor? after;
        try
        {
            after = string.IsNullOrEmpty(cursor) ? null : JsonSerializer.Deserialize<UserDirectoryCursor>(Base64Url.DecodeFromChars(cursor));
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            throw new ArgumentException("The directory cursor is not valid.", nameof(cursor), exception);
        }

        var page = await state.Users.SearchDirectoryAsync(q, after, Math.Clamp(limit, 1, 100), http.RequestAborted);
        var next = page.Next is null ? null : Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(page.Next));
        return new LorrirexDirectoryPage(page.Users, next);
    }

    /// <summary>Only the caller, their conversation peers and accepted contacts are answered for.</summary>
    private static async Task<LorrirexPresenceSnapshot> QueryPresenceAsync(LorrirexPresenceQuery query, HttpContext http, ServerState state)
    {
        var cancellationToken = http.RequestAborted;
        var me = http.Principal().User;
        var visible = (await state.Conversations.ListPresencePeersAsync(me.Address, state.Options.LargeConversationMembers, cancellationToken))
            .Concat((await state.Contacts.ListAsync(me.Id, int.MaxValue, cancellationToken))
                .Where(contact => contact.State == LorrirexContactState.Accepted)
                .Select(contact => contact.ContactUserId))
            .Append(me.Id)
            .ToHashSet(StringComparer.Ordinal);
        var online = new List<string>();
        var lastSeenAt = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        foreach (var userId in query.UserIds.Where(visible.Contains).Distinct(StringComparer.Ordinal))
        {
            if (state.Hub.IsOnline(userId))
            {
                online.Add(userId);
            }

            if ((await state.Users.GetUserAsync(userId, cancellationToken))?.LastSeenAt is { } seen)
            {
                lastSeenAt[userId] = seen;
            }
        }

        return new LorrirexPresenceSnapshot(online, lastSeenAt);
    }

    /// <summary>A request to someone who has already asked you accepts theirs.</summary>
    private static async Task<LorrirexContactEntry?> RequestContactAsync(LorrirexContactRequest request, HttpContext http, ServerState state)
    {
        var cancellationToken = http.RequestAborted;
        var me = http.Principal().User;
        var target = await state.FindUserByNameAsync(request.UserName, cancellationToken);
        if (target.Id == me.Id)
        {
            throw LorrirexConversationException.Invalid("You cannot add yourself as a contact.");
        }

        if ((await state.Contacts.GetAsync(target.Id, me.Id, cancellationToken))?.State == LorrirexContactState.Blocked)
        {
            throw LorrirexConversationException.Forbidden("This user does not take contact requests.");
        }

        var mine = (await state.Contacts.GetAsync(me.Id, target.Id, cancellationToken))?.State;
        if (mine != LorrirexContactState.Accepted)
        {
            var accepting = mine == LorrirexContactState.Incoming;
            await state.Contacts.SetPairAsync(
                me.Id, target.Id,
                accepting ? LorrirexContactState.Accepted : LorrirexContactState.Outgoing,
                accepting ? LorrirexContactState.Accepted : LorrirexContactState.Incoming,
                DateTimeOffset.UtcNow, cancellationToken);
        }

        return await state.AnnounceContactAsync(me.Id, target.Id, http.Principal().Device.Id, cancellationToken);
    }

    private static async Task<LorrirexContactEntry?> AcceptContactAsync(string userId, HttpContext http, ServerState state)
    {
        var me = http.Principal().User;
        var mine = (await state.Contacts.GetAsync(me.Id, userId, http.RequestAborted))?.State;
        if (mine == LorrirexContactState.Incoming)
        {
            await state.Contacts.SetPairAsync(me.Id, userId, LorrirexContactState.Accepted, LorrirexContactState.Accepted, DateTimeOffset.UtcNow, http.RequestAborted);
        }
        else if (mine != LorrirexContactState.Accepted)
        {
            throw LorrirexConversationException.NotFound("There is no contact request from this user.");
        }

        return await state.AnnounceContactAsync(me.Id, userId, http.Principal().Device.Id, http.RequestAborted);
    }

    /// <summary>
    /// Blocks (or, with null, removes) the contact on the caller's side. The other side's row goes
    /// too, unless it is their own block, which stays.
    /// </summary>
    private static async Task<LorrirexContactEntry?> SetContactAsync(string userId, LorrirexContactState? state, HttpContext http, ServerState server)
    {
        var me = http.Principal().User;
        var other = await server.GetUserAsync(userId, http.RequestAborted);
        if (other.Id == me.Id)
        {
            throw LorrirexConversationException.Invalid("You cannot change yourself as a contact.");
        }

        var theirs = (await server.Contacts.GetAsync(other.Id, me.Id, http.RequestAborted))?.State;
        await server.Contacts.SetPairAsync(
            me.Id, other.Id, state, theirs == LorrirexContactState.Blocked ? theirs : null, DateTimeOffset.UtcNow, http.RequestAborted);
        return await server.AnnounceContactAsync(me.Id, other.Id, http.Principal().Device.Id, http.RequestAborted);
    }
}
