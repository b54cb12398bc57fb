/*
 * Stores each upload as two files under one root directory: the raw content and a JSON sidecar
 * that makes the id resolvable. SaveAsync writes the content first and the sidecar second, and
 * removes both if any step throws. OpenReadAsync needs both files and a sidecar that parses, then
 * hands back an open stream. DeleteAsync removes the content, the sidecar and every named
 * thumbnail, and reports whether the content file existed. The three public methods share only the
 * root path, and they turn ids into paths through the same two helpers.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Lorrirex;

/// Keeps uploaded files on disk under the FileStorePath directory: "{fileId}" holds the content and
/// "{fileId}.json" the metadata sidecar. Thumbnails ("{fileId}.thumb{size}") are swept alongside the
/// content on deletion. An id with no sidecar is never resolvable, even when stray bytes exist.
public sealed class DiskFileStore : IFileStore
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading; the same options both write
    /// and read the sidecar, so a saved record round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _rootPath;
    private readonly ILogger<DiskFileStore> _logger;

    public DiskFileStore(LorrirexHostOptions options, ILogger<DiskFileStore> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        var configured = options.FileStorePath;
        // A blank path falls back to "lorrirex-files", resolved against the current working
        // directory.
        _rootPath = Path.GetFullPath(string.IsNullOrWhiteSpace(configured) ? "lorrirex-files" : configured);
        // CreateDirectory does nothing when the directory already exists; it guarantees a parent
        // directory for SaveAsync's CreateNew.
        Directory.CreateDirectory(_rootPath);
    }

    public async ValueTask<LorrirexFileInfo> SaveAsync(Stream content, string fileName, string contentType,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);

        // The "N" format gives 32 hex digits with no hyphens, so the id passes the ASCII
        // letter-or-digit check in OpenReadAsync and DeleteAsync.
        var fileId = Guid.NewGuid().ToString("N");
        var safeFileName = LorrirexFileNames.Sanitize(fileName);
        var safeContentType = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType;
        var contentPath = GetContentPath(fileId);
        var metadataPath = GetMetadataPath(fileId);

        LorrirexFileInfo info;
        try
        {
            long size;
            // CreateNew throws rather than overwrite a file that already has this name.
            var target = new FileStream(contentPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                81920, useAsync: true);
            await using (target.ConfigureAwait(false))
            {
                await content.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
                // The size comes from the target after the copy, so the source stream need not be
                // seekable or report a length.
                size = target.Length;
            }
            info = new(fileId, safeFileName, safeContentType, size, DateTimeOffset.UtcNow);
            // Write the sidecar last: a cancelled upload or a crash between the two writes must not leave
            // a resolvable-but-metadata-less file behind.
            await File.WriteAllTextAsync(metadataPath, JsonSerializer.Serialize(info, JsonOptions),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // SafeDelete ignores absent files, so this cleanup works whether the failure came
            // before either write, between them or during the sidecar write; the original
            // exception, cancellation included, is then rethrown.
            SafeDelete(contentPath);
            SafeDelete(metadataPath);
            throw;
        }

        _logger.LogInformation("Stored file {FileId} ({FileName}, {Size} bytes, {ContentType}).",
            fileId, safeFileName, info.Size, safeContentType);
        return info;
    }

    public async ValueTask<(LorrirexFileInfo Info, Stream Content)?> OpenReadAsync(string fileId,
        CancellationToken cancellationToken = default)
    {
        // Letters and digits only: an id with '.', '/' or '\' is rejected, so "x.json" or "../y"
        // can never map to a sidecar, a thumbnail or a path outside the root.
        if (string.IsNullOrWhiteSpace(fileId) || !fileId.All(char.IsAsciiLetterOrDigit))
        {
            return null;
        }
        var contentPath = GetContentPath(fileId);
        var metadataPath = GetMetadataPath(fileId);
        if (!File.Exists(contentPath) || !File.Exists(metadataPath))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(metadataPath, cancellationToken).ConfigureAwait(false);
        LorrirexFileInfo? info;
        try
        {
            // A sidecar holding the JSON literal null deserializes to null and is handled below
            // rather than by this catch.
            info = JsonSerializer.Deserialize<LorrirexFileInfo>(json, JsonOptions);
        }
        catch (JsonException exception)
        {
            _logger.LogWarning(exception, "Corrupt metadata sidecar for file {FileId}.", fileId);
            return null;
        }
        if (info is null)
        {
            return null;
        }

        // The caller owns this stream and must dispose it; FileShare.Read lets other readers open
        // the same content at the same time.
        var content = new FileStream(contentPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            81920, useAsync: true);
        return (info, content);
    }

    public ValueTask<bool> DeleteAsync(string fileId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(fileId) || !fileId.All(char.IsAsciiLetterOrDigit))
        {
            return ValueTask.FromResult(false);
        }
        // Cancellation is checked once, before any delete; after that the sweep runs to the end.
        cancellationToken.ThrowIfCancellationRequested();

        var contentPath = GetContentPath(fileId);
        // The result reflects only the content file and is read before it is removed, so an id
        // with just a stray sidecar still returns false.
        var existed = File.Exists(contentPath);
        SafeDelete(contentPath);
        SafeDelete(GetMetadataPath(fileId));
        // Sweep every known thumbnail size too; a size that was never generated is simply absent.
        foreach (var size in LorrirexFileNames.ThumbnailSizes)
        {
            SafeDelete(Path.Combine(_rootPath, LorrirexFileNames.ThumbnailName(fileId, size)));
        }
        return ValueTask.FromResult(existed);
    }

    /// <summary>
    /// Only IOException and UnauthorizedAccessException are logged and swallowed; any other
    /// exception propagates to the caller.
    /// </summary>
    private void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException exception)
        {
            _logger.LogWarning(exception, "Failed to delete {Path}.", path);
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.LogWarning(exception, "Failed to delete {Path}.", path);
        }
    }

    /// <summary>
    /// These helpers do no validation of their own; the public methods check the id before building
    /// paths.
    /// </summary>
    private string GetContentPath(string fileId) => Path.Combine(_rootPath, fileId);
    private string GetMetadataPath(string fileId) => Path.Combine(_rootPath, fileId + ".json");
}
