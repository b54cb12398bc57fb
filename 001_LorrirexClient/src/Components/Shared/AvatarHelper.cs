using System.Globalization;

namespace Lorrirex.Client.Components.Shared;

/// <summary>
/// The renderer's avatar palette: a stable hue-colored tile with the participant's initial.
/// </summary>
public static class AvatarHelper
{
    // A deterministic string hash — the same value on every run (unlike string.GetHashCode),
    // so one participant keeps one color.
    public static int Hue(string? key)
    {
        // Masking with int.MaxValue after each step keeps the hash non-negative, so the result is
        // always 0 to 359; "ab" gives 97*31+98 = 3105, hue 225.
        var hash = 0;
        foreach (var ch in key ?? string.Empty)
            hash = unchecked(hash * 31 + ch) & int.MaxValue;
        return hash % 360;
    }

    /// <summary>
    /// Invariant culture keeps the number format culture-independent in the CSS.
    /// </summary>
    public static string Color(string? key)
        => string.Create(CultureInfo.InvariantCulture, $"oklch(0.62 0.14 {Hue(key)})");

    /// <summary>
    /// Empty or whitespace names show "?"; otherwise the first non-space character, upper-cased,
    /// e.g. " bob" gives "B".
    /// </summary>
    public static string Initial(string? name)
        => string.IsNullOrWhiteSpace(name) ? "?" : char.ToUpperInvariant(name.Trim()[0]).ToString();

    /// <summary>The class the presence badge takes for one participant's avatar.</summary>
    public static string PresenceClass(bool isSelf, bool isOnline)
        => isSelf ? "self" : (isOnline ? "online" : "offline");

    /// <summary>The sidebar glyph for one conversation's kind.</summary>
    public static string Glyph(ConversationKind kind) => kind switch
    {
        ConversationKind.Channel => "#",
        ConversationKind.Direct => "@",
        ConversationKind.Group => "@",
        ConversationKind.Broadcast => "!",
        _ => "@",
    };

    /// <summary>The one-word label a conversation's <see cref="ConversationKind"/> carries, shown in the chat header.</summary>
    public static string KindLabel(ConversationKind kind) => kind switch
    {
        ConversationKind.Channel => "Channel",
        ConversationKind.Group => "Group",
        ConversationKind.Broadcast => "Broadcast",
        _ => "Direct message",
    };
}
