using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Lorrirex;

/// <summary>
/// Revision and Sequence default to zero when unset, which marks a brand-new message.
/// </summary>
public sealed class MessageReceivedEventArgs : EventArgs
{
    /// <summary>
    /// Revision and IsUpdate are not constructor parameters; they are set through object
    /// initializers.
    /// </summary>
    public MessageReceivedEventArgs(MessageEnvelope envelope, string? sourceTransport = null)
    {
        Envelope = envelope ?? throw new ArgumentNullException(nameof(envelope));
        SourceTransport = sourceTransport;
    }

    public MessageEnvelope Envelope { get; init; }

    public string? SourceTransport { get; init; }

    public long Sequence { get; init; }

    /// <summary>
    /// The relayed message's revision. A brand-new message arrives at revision zero
    /// with <see cref="IsUpdate"/> <c>false</c>; an edit or tombstone arrives with its own >= 1 revision
    /// and <see cref="IsUpdate"/> <c>true</c>, applied only if its revision advances the stored head.
    /// </summary>
    public long Revision { get; init; }

    /// <summary>Whether this is an edit/tombstone revision of a message already in the conversation.</summary>
    public bool IsUpdate { get; init; }
}
