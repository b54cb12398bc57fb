// Stand-in for the Lorrirex server: the live socket (replay, ingest of client envelopes, fan-out,
// relays, presence) and the revision sync that fills what a client missed.
using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Lorrirex.Serialization;

namespace Lorrirex.Server;

public static class SocketEndpoints
{
    private const int SyncChangesPerConversation = 200;
    private static readonly EndpointAddress ServerEndpoint = new("server", EndpointKind.Service);

    /// <summary>The socket takes its token in the query, so it sits on the unauthenticated group.</summary>
    public static void Map(RouteGroupBuilder api, RouteGroupBuilder signedIn)
    {
        api.MapGet("socket", ConnectAsync);
        signedIn.MapPost("sync", SyncAsync);
    }

    private static async Task<IResult> ConnectAsync(
        HttpContext http, ServerState state, IHostApplicationLifetime lifetime, string? access_token = null, long afterSequence = 0)
    {
        var principal = string.IsNullOrEmpty(access_token) ? null : await state.Auth.ValidateTokenAsync(access_token, http.RequestAborted);
        if (principal is null)
        {
            return LorrirexServerHost.Error(StatusCodes.Status401Unauthorized, "The access token is missing, expired or revoked.");
        }

        if (!http.WebSockets.IsWebSocketRequest)
        {
            return LorrirexServerHost.Error(StatusCodes.Status400BadRequest, "This is a WebSocket endpoint.");
        }

        // Registered and replayed in one step before the handshake completes: live frames queue
        // behind the replay, and none sent after the client sees the socket open is missed.
        var client = new ClientSocket(principal.User.Id, principal.Device.Id, principal.SessionId);
        bool first;
        await state.Hub.Ordering.WaitAsync();
        try
        {
            first = state.Hub.Connected(client);
            await ReplayAsync(state, client, principal.User, afterSequence);
        }
        finally
        {
            state.Hub.Ordering.Release();
        }

        try
        {
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            using var stopping = lifetime.ApplicationStopping.Register(socket.Abort);
            var writer = client.WriteAsync(socket);
            if (first)
            {
                await AnnouncePresenceAsync(state, principal.User, online: true);
            }

            await ReceiveAsync(state, client, socket, principal);
            client.Close(WebSocketCloseStatus.NormalClosure, string.Empty);
            await writer;
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
            // The client went away without closing.
        }
        finally
        {
            client.Close(WebSocketCloseStatus.NormalClosure, string.Empty);
            if (state.Hub.Disconnected(client))
            {
                await AnnouncePresenceAsync(state, principal.User, online: false);
            }
        }

        return Results.Empty;
    }

    /// <summary>The user's stored messages after <paramref name="afterSequence"/>, in sequence order, then the sync hello.</summary>
    private static async Task ReplayAsync(ServerState state, ClientSocket client, LorrirexUser user, long afterSequence)
    {
        var missed = new List<StoredMessage>();
        foreach (var conversationId in await state.Conversations.ListIdsForParticipantAsync(user.Address))
        {
            missed.AddRange(await state.Messages.ListForConversationAsync(conversationId, afterSequence, null, int.MaxValue));
        }

        foreach (var message in missed.OrderBy(message => message.Sequence))
        {
            client.Send(LorrirexSocketFrame.ForMessage(ServerState.ToRecord(message)));
        }

        client.Send(LorrirexSocketFrame.ForSyncHello());
    }

    private static async Task ReceiveAsync(ServerState state, ClientSocket client, WebSocket socket, AuthenticatedPrincipal principal)
    {
        var buffer = new ArrayBufferWriter<byte>();
        while (true)
        {
            buffer.ResetWrittenCount();
            ValueWebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer.GetMemory(8192), CancellationToken.None);
                buffer.Advance(result.Count);
            }
            while (!result.EndOfMessage);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                return;
            }

            MessageEnvelope? envelope = null;
            await state.Hub.Ordering.WaitAsync();
            try
            {
                envelope = JsonSerializer.Deserialize<MessageEnvelope>(buffer.WrittenSpan, LorrirexJson.Web)
                    ?? throw new JsonException("An envelope is expected.");
                await IngestAsync(state, client, principal, envelope);
            }
            catch (Exception exception) when (exception is LorrirexConversationException or ArgumentException or InvalidOperationException or JsonException)
            {
                client.Send(LorrirexSocketFrame.ForError(exception.Message, envelope?.MessageId));
            }
            finally
            {
                state.Hub.Ordering.Release();
            }
        }
    }

    /// <summary>
    /// One envelope from the client: receipts go to the user they are for, typing and other ephemeral
    /// payloads are relayed, edits, deletes and reactions revise the stored message, and anything else
    /// is stored, answered with a receipt and fanned out.
    /// </summary>
    private static async Task IngestAsync(ServerState state, ClientSocket client, AuthenticatedPrincipal principal, MessageEnvelope envelope)
    {
        var me = principal.User;
        var conversation = await state.Conversations.GetAsync(envelope.ConversationId);
        var isReceipt = envelope.PayloadType == LorrirexPayloadTypes.Receipt;
        if (conversation is null || !envelope.Sender.IsSameEndpoint(me.Address)
            || !await (isReceipt ? state.Policy.CanReadAsync(conversation, me.Address) : state.Policy.CanSendAsync(conversation, me.Address)))
        {
            throw LorrirexConversationException.Forbidden("You may not send to this conversation.");
        }

        envelope = envelope with { Headers = LorrirexHeaders.StampClientHeaders(envelope.Headers, me.Id, principal.Device.Id) };
        var members = ServerState.ActiveUserIds(conversation).ToArray();
        switch (envelope.PayloadType)
        {
            case LorrirexPayloadTypes.Receipt:
                if (envelope.Recipient.Kind == RecipientKind.User && members.Contains(envelope.Recipient.Id)
                    && envelope.GetJsonPayload<DeliveryReceipt>(LorrirexJson.Web) is { } receipt)
                {
                    state.Hub.Send([envelope.Recipient.Id], LorrirexSocketFrame.ForReceipt(receipt with { ReportedBy = me.Address }));
                }

                return;
            case LorrirexPayloadTypes.Typing:
                state.Hub.Send(members, LorrirexSocketFrame.ForTyping(new TypingNotice(conversation.Id, me.Id, DateTimeOffset.UtcNow)), client);
                return;
            case LorrirexPayloadTypes.Edit or LorrirexPayloadTypes.Delete or LorrirexPayloadTypes.Reaction:
                var (revised, changed) = await ReviseAsync(state, me, envelope);
                client.Send(ReceiptFrame(envelope.MessageId, revised, sequence: null));
                if (changed)
                {
                    state.Hub.Send(members, LorrirexSocketFrame.ForMessage(ServerState.ToRecord(revised)));
                }

                return;
        }

        if (LorrirexControlPayloads.IsEphemeral(envelope.PayloadType))
        {
            // Not stored: a message frame with sequence 0, to the user it names or else to the members.
            var targets = envelope.Recipient.Kind == RecipientKind.User ? members.Where(id => id == envelope.Recipient.Id) : members;
            var record = new LorrirexMessageRecord(0, envelope, DeliveryStatus.Received, ServerState.SourceTransport, DateTimeOffset.UtcNow);
            state.Hub.Send(targets, LorrirexSocketFrame.ForMessage(record), client);
            return;
        }

        // Appending is idempotent, so a resent envelope is answered again and not fanned out twice.
        var (stored, added) = await state.Messages.AppendAsync(StoredMessage.Incoming(envelope, DeliveryStatus.Received));
        client.Send(ReceiptFrame(envelope.MessageId, stored, stored.Sequence));
        if (added)
        {
            state.Hub.Send(members, LorrirexSocketFrame.ForMessage(ServerState.ToRecord(stored)), client);
        }
    }

    /// <summary>
    /// Applies an edit, delete or reaction to the stored message as a new revision. A revised payload no
    /// longer matches its signature, so edits and deletes drop it; reactions change only headers.
    /// </summary>
    private static async Task<(StoredMessage Message, bool Changed)> ReviseAsync(ServerState state, LorrirexUser me, MessageEnvelope control)
    {
        var edit = control.PayloadType == LorrirexPayloadTypes.Edit ? control.GetJsonPayload<MessageEditRequest>(LorrirexJson.Web) : null;
        var reaction = control.PayloadType == LorrirexPayloadTypes.Reaction ? control.GetJsonPayload<MessageReactionRequest>(LorrirexJson.Web) : null;
        var targetId = edit?.TargetMessageId ?? reaction?.TargetMessageId
            ?? (control.PayloadType == LorrirexPayloadTypes.Delete ? control.GetJsonPayload<MessageDeleteRequest>(LorrirexJson.Web)?.TargetMessageId : null);
        var target = string.IsNullOrWhiteSpace(targetId) ? null : await state.Messages.GetAsync(targetId);
        if (target is null || target.Envelope.ConversationId != control.ConversationId || target.Envelope.Headers.ContainsKey(LorrirexHeaders.Deleted))
        {
            throw LorrirexConversationException.NotFound("Message not found.");
        }

        var original = target.Envelope;
        if (reaction is null && original.Sender.Id != me.Id)
        {
            throw LorrirexConversationException.Forbidden("Only the sender may edit or delete a message.");
        }

        var headers = new Dictionary<string, string>(original.Headers, StringComparer.Ordinal);
        MessageEnvelope? revised;
        if (reaction is not null)
        {
            revised = MessageReactions.Apply(original.Headers, reaction.Emoji, me.Id, reaction.Remove) is { } reacted ? original with { Headers = reacted } : null;
        }
        else if (edit is not null)
        {
            headers[LorrirexHeaders.EditedAt] = DateTimeOffset.UtcNow.ToString("O");
            revised = original with { Payload = Encoding.UTF8.GetBytes(edit.NewText), Signature = null, Headers = headers };
        }
        else
        {
            headers[LorrirexHeaders.Deleted] = "true";
            revised = original with { Payload = [], Signature = null, Headers = headers };
        }

        return revised is null ? (target, false) : (await state.Messages.SaveAsync(target with { Envelope = revised }), true);
    }

    private static LorrirexSocketFrame ReceiptFrame(string messageId, StoredMessage stored, long? sequence) =>
        LorrirexSocketFrame.ForReceipt(new DeliveryReceipt(
            messageId, DeliveryStatus.Received, ServerEndpoint, DateTimeOffset.UtcNow, ServerState.SourceTransport,
            Sequence: sequence, Revision: stored.Revision, PreviousRevision: stored.PreviousRevision));

    /// <summary>Tells the user's conversation peers and accepted contacts that they came online or went offline.</summary>
    private static async Task AnnouncePresenceAsync(ServerState state, LorrirexUser user, bool online)
    {
        var now = DateTimeOffset.UtcNow;
        if (!online)
        {
            await state.Users.TouchLastSeenAsync(user.Id, now);
        }

        var peers = (await state.Conversations.ListPresencePeersAsync(user.Address, state.Options.LargeConversationMembers))
            .Concat((await state.Contacts.ListAsync(user.Id, int.MaxValue))
                .Where(contact => contact.State == LorrirexContactState.Accepted)
                .Select(contact => contact.ContactUserId));
        state.Hub.Send(peers, LorrirexSocketFrame.ForPresence(new PresenceUpdate(user.Id, online, now, online ? null : now)));
    }

    /// <summary>
    /// The changes after each cursor of a conversation the caller is in; <c>gone</c> names the asked
    /// conversations they are no longer in, <c>unlisted</c> the ones they are in and did not ask about.
    /// </summary>
    private static async Task<LorrirexSyncResponse> SyncAsync(LorrirexSyncRequest request, HttpContext http, ServerState state)
    {
        var mine = (await state.Conversations.ListIdsForParticipantAsync(http.Principal().User.Address, http.RequestAborted)).ToHashSet(StringComparer.Ordinal);
        var asked = request.Conversations.DistinctBy(cursor => cursor.ConversationId).ToArray();
        var changes = await state.Messages.ListChangesPerConversationAsync(
            asked.Where(cursor => mine.Contains(cursor.ConversationId)).Select(cursor => new SyncCursor(cursor.ConversationId, cursor.AfterRevision)).ToArray(),
            SyncChangesPerConversation + 1,
            http.RequestAborted);
        return new LorrirexSyncResponse(
            changes.Select(pair => new LorrirexConversationSync(
                pair.Key, pair.Value.Take(SyncChangesPerConversation).Select(ServerState.ToRecord).ToArray(), pair.Value.Count > SyncChangesPerConversation)).ToArray(),
            asked.Select(cursor => cursor.ConversationId).Where(id => !mine.Contains(id)).ToArray(),
            request.IncludeUnlisted ? mine.Except(asked.Select(cursor => cursor.ConversationId)).ToArray() : []);
    }
}
