/*
 * Sends one revision cursor per conversation to sync from; unlisted conversations are included by
 * default.
 */
namespace Lorrirex;

public sealed record LorrirexSyncRequest(
    IReadOnlyList<LorrirexSyncCursor> Conversations,
    bool IncludeUnlisted = true);

public sealed record LorrirexSyncCursor(
    string ConversationId,
    long AfterRevision);
