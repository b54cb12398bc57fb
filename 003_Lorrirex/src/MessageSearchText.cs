using System.Text;

namespace Lorrirex;

/// <summary>
/// The plaintext form of a message that relay-side search indexes, derived from the envelope the relay
/// already relays in the clear. Encrypt-then-sign keeps ciphertext opaque; this surface is the payloads
/// the platform deliberately holds in the clear.
/// </summary>
public static class MessageSearchText
{
    /// <summary>Longest plaintext indexed per message; longer bodies are truncated for indexing.</summary>
    public const int MaxLength = 4000;

    /// <summary>
    /// The searchable text of an envelope, lower-cased for case-insensitive matching, or <c>null</c> when
    /// the message carries nothing searchable (non-text, empty, or deleted).
    /// </summary>
    public static string? From(MessageEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // Only the exact ordinal "text/plain" type is indexed; "Text/Plain" is not.
        if (!string.Equals(envelope.PayloadType, LorrirexPayloadTypes.Text, StringComparison.Ordinal)
            || envelope.Payload.Length == 0)
        {
            return null;
        }

        // Deleted revisions are not indexed; the flag matches "true" in any letter case.
        if (envelope.Headers.TryGetValue(LorrirexHeaders.Deleted, out var deleted) && string.Equals(deleted, "true", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var text = envelope.GetTextPayload();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (text.Length > MaxLength)
        {
            // Truncation counts UTF-16 code units, so a surrogate pair can be split at the 4000
            // boundary.
            text = text.Substring(0, MaxLength);
        }

        // Invariant lower-casing matches NormalizeQuery, so indexed text and queries compare
        // alike.
        return text.ToLowerInvariant();
    }

    /// <summary>The lower-cased, trimmed query a search is keyed by.</summary>
    public static string NormalizeQuery(string? query) => (query ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// A contains-match pattern for a supplied query: <c>%query%</c> with the LIKE wildcards escaped so
    /// the query is matched literally rather than treated as a pattern.
    /// </summary>
    public static string ToLikePattern(string normalizedQuery)
    {
        ArgumentNullException.ThrowIfNull(normalizedQuery);

        var builder = new StringBuilder(normalizedQuery.Length + 2);
        builder.Append('%');
        foreach (var character in normalizedQuery)
        {
            // The backslash itself is escaped too, so the pattern assumes a backslash LIKE escape
            // character. Example: "50%_off" becomes "%50\%\_off%".
            if (character is '%' or '\\' or '_')
            {
                builder.Append('\\');
            }

            builder.Append(character);
        }

        builder.Append('%');
        return builder.ToString();
    }
}
