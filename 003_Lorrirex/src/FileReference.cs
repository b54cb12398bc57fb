/*
 * Record tying a stored file id to an uploader user id, with name, type and size; UploadedAt
 * defaults to UTC now.
 */
namespace Lorrirex;

public sealed record FileReference
{
    public required string FileId { get; init; }
    public required string UploaderUserId { get; init; }
    public required string FileName { get; init; }
    public required string ContentType { get; init; }
    public long Size { get; init; }
    public DateTimeOffset UploadedAt { get; init; } = DateTimeOffset.UtcNow;
}
