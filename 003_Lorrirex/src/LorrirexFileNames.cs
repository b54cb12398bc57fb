using System.Text.Json;

namespace Lorrirex;

/// Naming rules for uploaded files: sanitized file names, thumbnail names and the file a message references.
public static class LorrirexFileNames
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly HashSet<char> InvalidCharacters = new() { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

    public const int MaxFileNameLength = 200;

    /// Thumbnail sizes, each keying one thumbnail name.
    public static IReadOnlyList<int> ThumbnailSizes { get; } = [128, 256, 512];

    public static string ThumbnailName(string fileId, int size) => $"{fileId}.thumb{size}";

    public static string Sanitize(string fileName)
    {
        // Backslashes count as separators too, so both "a/b.txt" and "a\b.txt" keep only "b.txt".
        var value = (fileName ?? string.Empty).Replace('\\', '/');
        var separator = value.LastIndexOf('/');
        if (separator >= 0)
        {
            value = value[(separator + 1)..];
        }
        // Control characters and characters listed in InvalidCharacters become underscores.
        value = new(value.Select(character => char.IsControl(character) || InvalidCharacters.Contains(character)
            ? '_'
            : character).ToArray());
        // Leading dots are removed, so ".env" becomes "env" and a name never starts hidden;
        // trimming again drops spaces left after the dots.
        value = value.Trim().TrimStart('.').Trim();
        if (value.Length > MaxFileNameLength)
        {
            // Truncation to 200 characters may expose trailing spaces, so they are trimmed again.
            value = value[..MaxFileNameLength].TrimEnd();
        }
        // An empty or all-dot name becomes "file".
        return string.IsNullOrWhiteSpace(value) ? "file" : value;
    }

    /// The file id referenced by a file envelope's payload, or null when the envelope references no
    /// file: not a file message, a deleted one, or its payload does not parse as an attachment.
    public static string? TryGetReferencedFileId(MessageEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        if (!string.Equals(envelope.PayloadType, LorrirexPayloadTypes.File, StringComparison.Ordinal)
            || envelope.Payload is not { Length: > 0 } payload)
        {
            return null;
        }
        // The deleted header is compared without regard to case, so "TRUE" also counts as deleted.
        if (envelope.Headers.TryGetValue(LorrirexHeaders.Deleted, out var deleted)
            && string.Equals(deleted, "true", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        try
        {
            var attachment = JsonSerializer.Deserialize<FileAttachment>(payload, JsonOptions);
            return string.IsNullOrWhiteSpace(attachment?.FileId) ? null : attachment.FileId;
        }
        catch (JsonException)
        {
            // A payload that is not valid JSON is treated as referencing no file.
            return null;
        }
    }
}
