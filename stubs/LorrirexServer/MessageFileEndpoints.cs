// Stand-in for the Lorrirex server: message history and search from the message store the socket
// fills, and file upload and download on DiskFileStore.
namespace Lorrirex.Server;

public static class MessageFileEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("conversations/{conversationId}/messages", ListAsync);
        api.MapGet("messages/search", SearchAsync);
        // Bearer-token calls carry no cookie, so there is no cross-site form to guard against.
        api.MapPost("files", UploadAsync).DisableAntiforgery();
        api.MapGet("files/{fileId}", DownloadAsync);
    }

    private static async Task<IReadOnlyList<LorrirexMessageRecord>> ListAsync(
        string conversationId, HttpContext http, ServerState state, long afterSequence = 0, long? beforeSequence = null, int maxCount = 100)
    {
        await state.ReadableConversationAsync(conversationId, http.Principal().User, http.RequestAborted);
        var messages = await state.Messages.ListForConversationAsync(
            conversationId, afterSequence, beforeSequence, Math.Clamp(maxCount, 1, 500), http.RequestAborted);
        return messages.Select(ServerState.ToRecord).ToArray();
    }

    private static async Task<IReadOnlyList<LorrirexMessageRecord>> SearchAsync(
        HttpContext http, ServerState state, string? q = null, int limit = 50, string? conversationId = null, long? beforeSequence = null)
    {
        var me = http.Principal().User;
        IReadOnlyCollection<string> scope = conversationId is null
            ? await state.Conversations.ListIdsForParticipantAsync(me.Address, http.RequestAborted)
            : [(await state.ReadableConversationAsync(conversationId, me, http.RequestAborted)).Id];
        var hits = await state.Messages.SearchAsync(scope, q ?? string.Empty, Math.Clamp(limit, 1, 200), beforeSequence, http.RequestAborted);
        return hits.Select(ServerState.ToRecord).ToArray();
    }

    private static async Task<LorrirexFileInfo> UploadAsync(IFormFile file, HttpContext http, ServerState state)
    {
        await using var content = file.OpenReadStream();
        var info = await state.Files.SaveAsync(content, file.FileName, file.ContentType, http.RequestAborted);
        state.RecordUpload(info.FileId, http.Principal().User.Id);
        return info;
    }

    private static async Task<IResult> DownloadAsync(string fileId, HttpContext http, ServerState state)
    {
        if (!await state.MayReadFileAsync(fileId, http.Principal().User, http.RequestAborted))
        {
            return LorrirexServerHost.Error(StatusCodes.Status403Forbidden, "You may not read this file.");
        }

        return await state.Files.OpenReadAsync(fileId, http.RequestAborted) is { } file
            ? Results.Stream(file.Content, file.Info.ContentType, file.Info.FileName)
            : LorrirexServerHost.Error(StatusCodes.Status404NotFound, "File not found.");
    }
}
