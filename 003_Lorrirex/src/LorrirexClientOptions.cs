/*
 * Holds the settings LorrirexClient is built from. User and Transports are required. Every store,
 * the policy, protector, router and signaling client are optional, and the client substitutes a
 * default where it has one. The retry service is on unless EnableRetryService is set to false.
 */
using Microsoft.Extensions.Logging;

namespace Lorrirex;

public sealed class LorrirexClientOptions
{
    public required LorrirexUser User { get; init; }

    public LorrirexDevice? Device { get; init; }

    public required IEnumerable<IMessageTransport> Transports { get; init; }

    public IMessageStore? MessageStore { get; init; }

    public ICallStore? CallStore { get; init; }

    public IUserStore? UserStore { get; init; }

    public IConversationStore? ConversationStore { get; init; }

    public IConversationPolicy? ConversationPolicy { get; init; }

    public IMessageProtector? Protector { get; init; }

    public IMessageRouter? Router { get; init; }

    public IRtcSignalingClient? RtcSignaling { get; init; }

    public MessageRetryOptions? RetryOptions { get; init; }

    public CallServiceOptions? CallOptions { get; init; }

    public bool EnableRetryService { get; init; } = true;

    public ILoggerFactory? LoggerFactory { get; init; }
}
