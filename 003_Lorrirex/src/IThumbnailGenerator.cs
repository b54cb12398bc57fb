namespace Lorrirex;

/// <summary>
/// Produces a thumbnail of an image at most <paramref name="maxEdge"/> on its
/// longest side, or null when none can be made.
/// </summary>
public interface IThumbnailGenerator
{
    /// <summary>
    /// The stream is read as an image of the given content type; a null result means no thumbnail,
    /// not an error.
    /// </summary>
    ValueTask<byte[]?> GenerateAsync(Stream image, string contentType, int maxEdge,
        CancellationToken cancellationToken = default);
}
