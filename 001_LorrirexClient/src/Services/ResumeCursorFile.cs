namespace Lorrirex.Client.Services;

/// <summary>
/// Persists the socket's resume sequence next to the client database as
/// <c>&lt;database&gt;.resume</c>, the sibling of <see cref="SyncCursorFile"/>.
/// </summary>
internal sealed class ResumeCursorFile
{
    private readonly string _path;
    private readonly Func<long?> _current;

    /// <param name="current">The sequence to write on <see cref="Flush"/>; null when there is none.</param>
    public ResumeCursorFile(string databasePath, Func<long?> current)
    {
        _path = PathFor(databasePath);
        _current = current;
    }

    public static string PathFor(string databasePath) => databasePath + ".resume";

    /// <summary>The sequence an earlier run left; null when absent or unreadable.</summary>
    public long? Load()
    {
        try
        {
            return File.Exists(_path) && long.TryParse(File.ReadAllText(_path), out var sequence) ? sequence : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Flush()
    {
        if (_current() is not { } sequence)
        {
            return;
        }

        try
        {
            File.WriteAllText(_path, sequence.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A lost cursor only costs a longer replay.
        }
    }
}
