/*
 * Pairs a list of online string identifiers with last-seen timestamps keyed by string.
 */
namespace Lorrirex;

public sealed record LorrirexPresenceSnapshot(
    IReadOnlyList<string> Online,
    IReadOnlyDictionary<string, DateTimeOffset> LastSeenAt);
