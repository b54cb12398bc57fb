// Stand-in for the Lorrirex server: conversations and their participants, on the conversation store
// and DefaultConversationPolicy. Each change answers with the caller's new bootstrap.
namespace Lorrirex.Server;

public static class ConversationEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("conversations", CreateAsync);
        api.MapPatch("conversations/{conversationId}", UpdateAsync);
        api.MapDelete("conversations/{conversationId}", DeleteAsync);
        api.MapPost("conversations/{conversationId}/participants", InviteAsync);
        api.MapDelete("conversations/{conversationId}/participants/{userId}", RemoveAsync);
        api.MapPut("conversations/{conversationId}/participants/{userId}/role", ChangeRoleAsync);
        api.MapPost("conversations/{conversationId}/leave", (string conversationId, HttpContext http, ServerState state) =>
            LeaveAsync(conversationId, http, state));
        api.MapPut("conversations/{conversationId}/pins/{messageId}", (string conversationId, string messageId, HttpContext http, ServerState state) =>
            PinAsync(conversationId, messageId, true, http, state));
        api.MapDelete("conversations/{conversationId}/pins/{messageId}", (string conversationId, string messageId, HttpContext http, ServerState state) =>
            PinAsync(conversationId, messageId, false, http, state));
        api.MapPut("conversations/{conversationId}/read", MarkReadAsync);
    }

    private static async Task<LorrirexBootstrapResponse> CreateAsync(LorrirexConversationCreateRequest request, HttpContext http, ServerState state)
    {
        var cancellationToken = http.RequestAborted;
        var me = http.Principal().User;
        var settings = await state.Settings.GetAsync(cancellationToken);
        var creation = request.Kind switch
        {
            ConversationKind.Direct => CreationPolicy.Everyone,
            ConversationKind.Group => settings.GroupCreation,
            _ => settings.ChannelCreation
        };
        if (creation == CreationPolicy.AdminsOnly && !state.Auth.IsAdmin(http.Principal()))
        {
            throw LorrirexConversationException.Forbidden("Only administrators may create this kind of conversation here.");
        }

        var others = new List<LorrirexUser>();
        foreach (var userId in request.ParticipantUserIds)
        {
            others.Add(await state.GetUserAsync(userId, cancellationToken));
        }

        foreach (var userName in request.NewContactNames)
        {
            others.Add(await state.FindUserByNameAsync(userName, cancellationToken));
        }

        others = others.Where(user => user.Id != me.Id).DistinctBy(user => user.Id).ToList();
        foreach (var other in others)
        {
            await EnsureNotBlockedAsync(state, other.Id, me.Id, cancellationToken);
        }

        string title;
        if (request.Kind == ConversationKind.Direct)
        {
            if (others.Count != 1)
            {
                throw LorrirexConversationException.Invalid("A direct conversation is between you and one other person.");
            }

            // A direct conversation between the two already exists: it is answered, not doubled.
            if (await state.Conversations.FindDirectAsync(me.Address, others[0].Address, cancellationToken) is not null)
            {
                return await state.BootstrapAsync(http.Principal(), cancellationToken);
            }

            title = $"{me.DisplayName}, {others[0].DisplayName}";
        }
        else
        {
            title = string.IsNullOrWhiteSpace(request.Title)
                ? throw LorrirexConversationException.Invalid("A title is required.")
                : request.Title.Trim();
        }

        // Both sides of a direct conversation own it; elsewhere the creator owns it.
        var othersRole = request.Kind == ConversationKind.Direct ? ConversationRole.Owner : ConversationRole.Member;
        var conversation = new Conversation
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = request.Kind,
            Title = title,
            Topic = string.IsNullOrWhiteSpace(request.Topic) ? null : request.Topic.Trim(),
            CreatedBy = me.Address,
            Visibility = request.Visibility,
            Participants = others
                .Select(other => new ConversationParticipant { Endpoint = other.Address, Role = othersRole })
                .Prepend(new ConversationParticipant { Endpoint = me.Address, Role = ConversationRole.Owner })
                .ToArray()
        };
        await state.Conversations.SaveAsync(conversation, cancellationToken);
        await state.AnnounceConversationAsync("created", conversation, me.Id, http.Principal().Device.Id, cancellationToken);
        return await state.BootstrapAsync(http.Principal(), cancellationToken);
    }

    private static async Task<LorrirexBootstrapResponse> UpdateAsync(
        string conversationId, LorrirexConversationUpdateRequest request, HttpContext http, ServerState state)
    {
        var (me, conversation) = await ManageableAsync(conversationId, http, state);
        if (request.Title is not null && string.IsNullOrWhiteSpace(request.Title))
        {
            throw LorrirexConversationException.Invalid("A title is required.");
        }

        conversation = conversation with
        {
            Title = request.Title?.Trim() ?? conversation.Title,
            Topic = request.Topic is null ? conversation.Topic : request.Topic.Trim() is { Length: > 0 } topic ? topic : null
        };
        return await SaveAsync("updated", conversation, me.Id, http, state);
    }

    private static async Task<LorrirexBootstrapResponse> DeleteAsync(string conversationId, HttpContext http, ServerState state)
    {
        var cancellationToken = http.RequestAborted;
        var me = http.Principal().User;
        var conversation = await state.ReadableConversationAsync(conversationId, me, cancellationToken);
        if (conversation.FindParticipant(me.Address)?.Role != ConversationRole.Owner)
        {
            throw LorrirexConversationException.Forbidden("Only an owner may delete the conversation.");
        }

        await state.Conversations.DeleteAsync(conversationId, cancellationToken);
        await state.Messages.DeleteForConversationAsync(conversationId, cancellationToken);
        await state.AnnounceConversationAsync("deleted", conversation, me.Id, http.Principal().Device.Id, cancellationToken);
        return await state.BootstrapAsync(http.Principal(), cancellationToken);
    }

    private static async Task<LorrirexBootstrapResponse> InviteAsync(
        string conversationId, LorrirexParticipantInviteRequest request, HttpContext http, ServerState state)
    {
        var cancellationToken = http.RequestAborted;
        var (me, conversation) = await ManageableAsync(conversationId, http, state);
        if (conversation.Kind == ConversationKind.Direct)
        {
            throw LorrirexConversationException.Invalid("A direct conversation is between two people only.");
        }

        var invited = string.IsNullOrWhiteSpace(request.ParticipantUserId)
            ? await state.FindUserByNameAsync(request.NewContactName, cancellationToken)
            : await state.GetUserAsync(request.ParticipantUserId, cancellationToken);
        if (conversation.HasActiveParticipant(invited.Address))
        {
            throw LorrirexConversationException.Conflict($"{invited.DisplayName} is already in the conversation.");
        }

        await EnsureNotBlockedAsync(state, invited.Id, me.Id, cancellationToken);
        var participant = new ConversationParticipant { Endpoint = invited.Address };
        return await SaveAsync("participant-added", WithParticipant(conversation, participant), invited.Id, http, state);
    }

    private static async Task<LorrirexBootstrapResponse> RemoveAsync(string conversationId, string userId, HttpContext http, ServerState state)
    {
        // Removing yourself is leaving.
        if (userId == http.Principal().User.Id)
        {
            return await LeaveAsync(conversationId, http, state);
        }

        var (me, conversation) = await ManageableAsync(conversationId, http, state);
        var target = ActiveParticipant(conversation, userId);
        if (target.Role > conversation.FindParticipant(me.Address)!.Role)
        {
            throw LorrirexConversationException.Forbidden("You cannot remove someone with a higher role.");
        }

        var removed = target with { Status = ConversationParticipantStatus.Removed, RemovedAt = DateTimeOffset.UtcNow };
        return await SaveAsync("participant-removed", WithParticipant(conversation, removed), userId, http, state);
    }

    private static async Task<LorrirexBootstrapResponse> ChangeRoleAsync(
        string conversationId, string userId, RoleChange request, HttpContext http, ServerState state)
    {
        var (me, conversation) = await ManageableAsync(conversationId, http, state);
        var target = ActiveParticipant(conversation, userId);
        var myRole = conversation.FindParticipant(me.Address)!.Role;
        if (target.Role > myRole || request.Role > myRole)
        {
            throw LorrirexConversationException.Forbidden("You cannot give or take a role higher than your own.");
        }

        if (target.Role == ConversationRole.Owner && request.Role != ConversationRole.Owner
            && !conversation.Participants.Any(other => other != target && other.Status == ConversationParticipantStatus.Active && other.Role == ConversationRole.Owner))
        {
            throw LorrirexConversationException.Conflict("The conversation needs another owner first.");
        }

        return await SaveAsync("participant-role", WithParticipant(conversation, target with { Role = request.Role }), userId, http, state);
    }

    private static async Task<LorrirexBootstrapResponse> LeaveAsync(string conversationId, HttpContext http, ServerState state)
    {
        var me = http.Principal().User;
        var conversation = await state.ReadableConversationAsync(conversationId, me, http.RequestAborted);
        if (!await state.Policy.CanLeaveAsync(conversation, me.Address, http.RequestAborted))
        {
            throw LorrirexConversationException.Conflict("Make someone else an owner before you leave.");
        }

        var left = conversation.FindParticipant(me.Address)! with { Status = ConversationParticipantStatus.Removed, RemovedAt = DateTimeOffset.UtcNow };
        return await SaveAsync("participant-removed", WithParticipant(conversation, left), me.Id, http, state);
    }

    private static async Task<LorrirexBootstrapResponse> PinAsync(string conversationId, string messageId, bool pinned, HttpContext http, ServerState state)
    {
        var me = http.Principal().User;
        var conversation = await state.ReadableConversationAsync(conversationId, me, http.RequestAborted);
        if (pinned && (await state.Messages.GetAsync(messageId, http.RequestAborted))?.Envelope.ConversationId != conversationId)
        {
            throw LorrirexConversationException.NotFound("Message not found.");
        }

        // Null means the pin is already as asked.
        return ConversationPins.With(conversation, messageId, pinned) is { } metadata
            ? await SaveAsync("updated", conversation with { Metadata = metadata }, me.Id, http, state)
            : await state.BootstrapAsync(http.Principal(), http.RequestAborted);
    }

    private static async Task<IResult> MarkReadAsync(string conversationId, ReadMark request, HttpContext http, ServerState state)
    {
        var cancellationToken = http.RequestAborted;
        var me = http.Principal().User;
        var conversation = await state.ReadableConversationAsync(conversationId, me, cancellationToken);
        if (request.LastReadMessageId is null)
        {
            return Results.NoContent();
        }

        var message = await state.Messages.GetAsync(request.LastReadMessageId, cancellationToken);
        if (message?.Envelope.ConversationId != conversationId)
        {
            throw LorrirexConversationException.NotFound("Message not found.");
        }

        if (await state.Conversations.UpdateReadWatermarkAsync(conversationId, me.Address, message.Envelope.MessageId, message.Sequence, cancellationToken))
        {
            var notice = new ReadNotice(conversationId, me.Id, message.Sequence, DateTimeOffset.UtcNow);
            await state.Hub.SendAsync(ServerState.ActiveUserIds(conversation).ToArray(), LorrirexSocketFrame.ForRead(notice), null, cancellationToken);
        }

        return Results.NoContent();
    }

    private static async Task<(LorrirexUser Me, Conversation Conversation)> ManageableAsync(string conversationId, HttpContext http, ServerState state)
    {
        var me = http.Principal().User;
        var conversation = await state.ReadableConversationAsync(conversationId, me, http.RequestAborted);
        if (!await state.Policy.CanManageParticipantsAsync(conversation, me.Address, http.RequestAborted))
        {
            throw LorrirexConversationException.Forbidden("Only an owner or admin of the conversation may do that.");
        }

        return (me, conversation);
    }

    private static ConversationParticipant ActiveParticipant(Conversation conversation, string userId) =>
        conversation.FindParticipant(new EndpointAddress(userId)) is { Status: ConversationParticipantStatus.Active } participant
            ? participant
            : throw LorrirexConversationException.NotFound("That user is not in the conversation.");

    private static Conversation WithParticipant(Conversation conversation, ConversationParticipant participant) =>
        conversation with
        {
            Participants = conversation.Participants.Any(existing => existing.Endpoint.IsSameEndpoint(participant.Endpoint))
                ? conversation.Participants.Select(existing => existing.Endpoint.IsSameEndpoint(participant.Endpoint) ? participant : existing).ToArray()
                : conversation.Participants.Append(participant).ToArray()
        };

    private static async Task<LorrirexBootstrapResponse> SaveAsync(
        string changeType, Conversation conversation, string affectedUserId, HttpContext http, ServerState state)
    {
        await state.Conversations.SaveAsync(conversation, http.RequestAborted);
        await state.AnnounceConversationAsync(changeType, conversation, affectedUserId, http.Principal().Device.Id, http.RequestAborted);
        return await state.BootstrapAsync(http.Principal(), http.RequestAborted);
    }

    /// <summary>Nobody is put into a conversation with someone they have blocked.</summary>
    private static async ValueTask EnsureNotBlockedAsync(ServerState state, string userId, string otherUserId, CancellationToken cancellationToken)
    {
        if ((await state.Contacts.GetAsync(userId, otherUserId, cancellationToken))?.State == LorrirexContactState.Blocked)
        {
            throw LorrirexConversationException.Forbidden("That user cannot be added.");
        }
    }

    private sealed record RoleChange(ConversationRole Role);

    private sealed record ReadMark(string? LastReadMessageId);
}
