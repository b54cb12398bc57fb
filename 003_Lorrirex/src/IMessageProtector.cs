using System.Threading;
using System.Threading.Tasks;

namespace Lorrirex;

/// <summary>
/// Hook for payload protection. <b>Do not weaken the signature</b>: it is what makes an envelope provably
/// come from its sender.
/// </summary>
public interface IMessageProtector
{
    /// <summary>Applied to an outgoing envelope after signing.</summary>
    ValueTask<MessageEnvelope> ProtectAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default);

    /// <summary>Applied to an incoming envelope before signature verification and decoding.</summary>
    ValueTask<MessageEnvelope> UnprotectAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default);

    /// <summary>
    /// Verifies an incoming envelope's own, content-bound seal. <c>false</c> when this scheme carries none.
    /// </summary>
    ValueTask<bool> VerifyAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default);

    /// <summary>
    /// Verifies the peer key claimed in the protected payload against trusted key state. The default
    /// implementation returns <c>false</c>.
    /// </summary>
    ValueTask<bool> VerifyPeerAsync(MessageEnvelope envelope, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(false);
}
