using System.Text.Json;

namespace Lorrirex;

/// <summary>
/// Reads and applies emoji reactions, which travel as ordinary signed message edits. The server relays
/// the edit without interpreting it; the client renders the aggregate in the message's metadata.
/// </summary>
public static class MessageReactions
{
    /// <summary>The most distinct emojis attached to one message.</summary>
    public const int MaxDistinctEmojis = 20;

    /// <summary>The longest accepted emoji, in UTF-16 code units; emoji sequences stay well inside it.</summary>
    public const int MaxEmojiLength = 16;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One shared empty map for the common no-reactions case, so parsing allocates nothing then.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Empty =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

    /// <summary>
    /// Reactions by emoji, as the reactors' user IDs. A missing or malformed attachment yields an
    /// empty map; an unreadable attachment must not hide the message it decorates.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Parse(IReadOnlyDictionary<string, string> headers)
    {
        ArgumentNullException.ThrowIfNull(headers);
        var parsed = ParseMutable(headers);
        if (parsed.Count == 0)
        {
            return Empty;
        }

        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var (emoji, users) in parsed)
        {
            // Copies each list, so callers cannot alter the lists that later parsing relies on.
            result[emoji] = users.ToArray();
        }

        return result;
    }

    /// <summary>Whether <paramref name="emoji"/> is an acceptable reaction.</summary>
    public static bool IsValidEmoji(string? emoji)
    {
        // The length counts UTF-16 code units, not glyphs; whitespace and control characters are
        // refused, so padded variants of one emoji cannot form separate keys.
        return !string.IsNullOrEmpty(emoji)
               && emoji.Length <= MaxEmojiLength
               && !emoji.Any(static character => char.IsWhiteSpace(character) || char.IsControl(character));
    }

    /// <summary>
    /// Toggles the user's reaction to an <b>unchanged</b> message by returning the replacement header
    /// set, or <c>null</c> when nothing changes (already reacted with that emoji, or not reacted when
    /// removing), so an idempotent repeat creates no new revision. The caller then edits the message
    /// with the returned headers and the same payload; the relay handles authorization and fan-out.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? Apply(
        IReadOnlyDictionary<string, string> headers, string emoji, string userId, bool remove)
    {
        ArgumentNullException.ThrowIfNull(headers);
        if (!IsValidEmoji(emoji))
        {
            throw new ArgumentException("A reaction is required.", nameof(emoji));
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException("User id is required.", nameof(userId));
        }

        // Works from the cleaned parse, so a malformed attachment is replaced rather than kept
        // when the new reaction set is written.
        var parsed = ParseMutable(headers);
        if (remove)
        {
            // Returning null when the user had not reacted keeps a repeated removal from producing
            // a revision.
            if (!parsed.TryGetValue(emoji, out var reactors) || !reactors.Remove(userId))
            {
                return null;
            }

            // Drops an emoji once it has no reactors, so empty lists never count toward
            // MaxDistinctEmojis.
            if (reactors.Count == 0)
            {
                parsed.Remove(emoji);
            }
        }
        else
        {
            if (!parsed.TryGetValue(emoji, out var reactors))
            {
                // The limit applies only to adding a new emoji; reacting with an emoji already
                // present always fits.
                if (parsed.Count >= MaxDistinctEmojis)
                {
                    throw new InvalidOperationException(
                        $"A message can carry at most {MaxDistinctEmojis} different reactions.");
                }

                reactors = [];
                parsed[emoji] = reactors;
            }

            if (reactors.Contains(userId, StringComparer.Ordinal))
            {
                return null;
            }

            reactors.Add(userId);
        }

        // Copies every other header unchanged; only the reactions header is replaced or removed.
        var result = new Dictionary<string, string>(headers, StringComparer.Ordinal);
        if (parsed.Count == 0)
        {
            // The header is removed rather than written as "{}" when the last reaction goes.
            result.Remove(LorrirexHeaders.Reactions);
        }
        else
        {
            result[LorrirexHeaders.Reactions] = JsonSerializer.Serialize(parsed, JsonOptions);
        }

        return result;
    }

    private static Dictionary<string, List<string>> ParseMutable(
        IReadOnlyDictionary<string, string> headers)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Missing, empty or blank attachment means no reactions, not an error.
        if (!headers.TryGetValue(LorrirexHeaders.Reactions, out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return result;
        }

        Dictionary<string, List<string>>? decoded;
        try
        {
            decoded = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(raw, JsonOptions);
        }
        catch (JsonException)
        {
            // Malformed JSON yields an empty map so the message still displays.
            return result;
        }

        // The literal JSON "null" deserializes to null rather than throwing.
        if (decoded is null)
        {
            return result;
        }

        foreach (var (emoji, users) in decoded)
        {
            // Invalid emoji keys and empty or null reactor lists are skipped, not rejected.
            if (!IsValidEmoji(emoji) || users is null || users.Count == 0)
            {
                continue;
            }

            // Blank user IDs and ordinal duplicates are dropped, so one user counts once per
            // emoji; an emoji left with no reactor is skipped too.
            var reactors = users.Where(user => !string.IsNullOrWhiteSpace(user))
                .Distinct(StringComparer.Ordinal).ToList();
            if (reactors.Count > 0)
            {
                result[emoji] = reactors;
            }
        }

        return result;
    }
}
