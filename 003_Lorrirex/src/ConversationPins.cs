using System.Text.Json;

namespace Lorrirex;

/// <summary>
/// Reads and mutates a conversation's pinned-message set. The pin list is stored inside the
/// conversation metadata (a JSON string array under <see cref="MetadataKey"/>).
/// </summary>
public static class ConversationPins
{
    /// <summary>Metadata key holding the JSON array of pinned message ids.</summary>
    public const string MetadataKey = "lorrirex.pinned";

    /// <summary>Upper bound on pins per conversation, to keep the metadata value bounded.</summary>
    public const int MaxPins = 50;

    /// <summary>Returns the pinned message ids in pin order, or empty when none are pinned.</summary>
    public static IReadOnlyList<string> Read(Conversation conversation)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        if (!conversation.Metadata.TryGetValue(MetadataKey, out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        try
        {
            // A JSON null literal deserializes to null and falls through to the empty result;
            // blank ids are dropped and duplicates removed, keeping first-seen order.
            return JsonSerializer.Deserialize<string[]>(raw, JsonOptions)
                ?.Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToArray()
                ?? Array.Empty<string>();
        }
        catch (JsonException)
        {
            // Malformed metadata should not take down reads; treat it as no pins.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Ordinal match against the cleaned list, so a blank or duplicated stored id never counts.
    /// </summary>
    public static bool IsPinned(Conversation conversation, string messageId) =>
        Read(conversation).Contains(messageId, StringComparer.Ordinal);

    /// <summary>
    /// Returns updated conversation metadata with <paramref name="messageId"/> pinned or unpinned,
    /// preserving every other metadata entry. Returns null when the pin is already in the
    /// requested state, so callers can skip a no-op write.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? With(Conversation conversation, string messageId, bool pinned)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        if (string.IsNullOrWhiteSpace(messageId))
        {
            throw new ArgumentException("Message id is required.", nameof(messageId));
        }

        // Works on the cleaned list, so any write also drops blank and duplicate ids that were
        // stored.
        var current = Read(conversation).ToList();
        // List IndexOf uses default string equality, which is ordinal, matching Read.
        var index = current.IndexOf(messageId);
        if (pinned)
        {
            if (index >= 0)
            {
                return null;
            }

            // The cap counts only after dedup; with 50 pins, pinning a 51st throws while
            // re-pinning an existing one still returns null.
            if (current.Count >= MaxPins)
            {
                throw LorrirexConversationException.Conflict($"A conversation can have at most {MaxPins} pinned messages. Unpin one first.");
            }

            current.Add(messageId);
        }
        else
        {
            if (index < 0)
            {
                return null;
            }

            current.RemoveAt(index);
        }

        // Copies every entry with ordinal keys so the caller's metadata is never mutated.
        var next = new Dictionary<string, string>(conversation.Metadata, StringComparer.Ordinal);
        if (current.Count == 0)
        {
            // The key is removed rather than stored as an empty array, so an unpinned conversation
            // has no pin entry.
            next.Remove(MetadataKey);
        }
        else
        {
            next[MetadataKey] = JsonSerializer.Serialize(current, JsonOptions);
        }

        return next;
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
