/*
 * Carries two read-only lists of strings to handlers when a sync completes.
 */
namespace Lorrirex;

public sealed class SyncCompletedEventArgs(
    IReadOnlyList<string> gone,
    IReadOnlyList<string> unlisted) : EventArgs
{
    public IReadOnlyList<string> Gone { get; } = gone;
    public IReadOnlyList<string> Unlisted { get; } = unlisted;
}
