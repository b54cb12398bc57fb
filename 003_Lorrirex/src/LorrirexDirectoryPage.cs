/*
 * Carries one page of users together with an optional, nullable cursor string.
 */
namespace Lorrirex;

public sealed record LorrirexDirectoryPage(
    IReadOnlyList<LorrirexUser> Users,
    string? NextCursor);
