namespace Lorrirex;

/// <summary>
/// The transport-agnostic monotonic lifecycle order: non-failure states only move forward by rank,
/// a failure may be reached only before delivery, and a failed state may move to any state.
/// </summary>
public static class DeliveryStatusProgress
{
    private static readonly DeliveryStatus[] AllStatuses = [.. Enum.GetValues<DeliveryStatus>()];

    public static bool CanMove(DeliveryStatus current, DeliveryStatus next)
    {
        // A failed state may move anywhere, including back to a non-failure state.
        if (current == next || IsFailure(current)) return true;
        // A failure is allowed only below Delivered: from Submitted, Received or an unranked
        // status (rank 0), but not from Delivered or Read.
        if (IsFailure(next)) return Rank(current) < Rank(DeliveryStatus.Delivered);
        // Equal rank counts as forward, so two unranked non-failure statuses may move between each
        // other.
        return Rank(next) >= Rank(current);
    }

    public static IReadOnlyList<DeliveryStatus> AllowedPredecessors(DeliveryStatus next)
        => AllStatuses.Where(current => current != next && CanMove(current, next)).ToArray();

    public static string AllowedPredecessorsSql(DeliveryStatus next)
    {
        var allowed = AllowedPredecessors(next);
        // "NULL" keeps an IN (...) clause syntactically valid when nothing may precede the status.
        return allowed.Count == 0
            ? "NULL"
            : string.Join(", ", allowed.Select(status => ((int)status).ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    private static bool IsFailure(DeliveryStatus status) => status is
        DeliveryStatus.Rejected or DeliveryStatus.Failed or DeliveryStatus.Expired;

    private static int Rank(DeliveryStatus status) => status switch
    {
        DeliveryStatus.Submitted => 1,
        DeliveryStatus.Received => 2,
        DeliveryStatus.Delivered => 3,
        DeliveryStatus.Read => 4,
        _ => 0
    };
}

/// <summary>
/// A per-conversation incremental-sync cursor: the conversation revision after which changes are requested.
/// </summary>
public readonly record struct SyncCursor(string ConversationId, long AfterRevision);

/// <summary>
/// Result of a message append, with <see cref="Created"/> telling whether a new message was stored.
/// </summary>
public readonly record struct MessageAppendResult(StoredMessage Message, bool Created);
