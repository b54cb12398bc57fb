namespace Lorrirex;

/// <summary>
/// The server's message-ingest seam: appends a stored message and reports
/// the result.
/// </summary>
public interface IMessageAppender
{
    /// <summary>
    /// The result reports the outcome of the append rather than throwing, so callers branch on it.
    /// </summary>
    ValueTask<MessageAppendResult> AppendAsync(StoredMessage message,
        CancellationToken cancellationToken = default);
}
