namespace Lorrirex;

/// <summary>
/// Blob storage: arbitrary payloads keyed by a fileId.
/// </summary>
public interface IFileStore
{
    /// <summary>Stores the content under a fresh file id.</summary>
    ValueTask<LorrirexFileInfo> SaveAsync(Stream content, string fileName, string contentType,
        CancellationToken cancellationToken = default);

    /// <summary>Opens a blob for reading, or null when unknown.</summary>
    ValueTask<(LorrirexFileInfo Info, Stream Content)?> OpenReadAsync(string fileId,
        CancellationToken cancellationToken = default);

    /// <summary>Deletes a blob; returns whether it existed.</summary>
    ValueTask<bool> DeleteAsync(string fileId, CancellationToken cancellationToken = default);
}
