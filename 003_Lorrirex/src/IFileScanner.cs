namespace Lorrirex;

/// <summary>
/// Content scanner for uploaded file bytes.
/// </summary>
public interface IFileScanner
{
    /// <summary>
    /// <paramref name="content"/> must be readable for the duration of the
    /// call; callers are responsible for any cleanup of the underlying source.
    /// </summary>
    ValueTask<FileScanResult> ScanAsync(Stream content, CancellationToken cancellationToken = default);
}
