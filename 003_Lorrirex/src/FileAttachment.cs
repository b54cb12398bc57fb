namespace Lorrirex;

// A file the message references by ID.
public sealed record FileAttachment(string FileId, string FileName, string ContentType, long Size);
