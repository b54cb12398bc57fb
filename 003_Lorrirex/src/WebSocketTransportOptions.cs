/*
 * Holds init-only settings for a WebSocket transport: URI creation, a pre-connect hook, reconnect
 * delays, keep-alive timing, sync callbacks and size limits.
 */
using Lorrirex.Serialization;
using Microsoft.Extensions.Logging.Abstractions;
using System.Buffers;
using System.Collections.Concurrent;

namespace Lorrirex;

public sealed class WebSocketTransportOptions
{
    /// <summary>
    /// Required, so any object initializer that leaves it out fails to compile.
    /// </summary>
    public required Func<long, Uri> UriFactory { get; init; }

    public Func<CancellationToken, ValueTask>? BeforeConnectAsync { get; init; }

    public bool AutoReconnect { get; init; } = true;

    public TimeSpan InitialReconnectDelay { get; init; } = TimeSpan.FromSeconds(1);

    public TimeSpan MaxReconnectDelay { get; init; } = TimeSpan.FromSeconds(30);

    public bool StopOnAuthenticationFailure { get; init; }

    public TimeSpan ServerBusyReconnectWindow { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan KeepAliveInterval { get; init; } = TimeSpan.FromSeconds(15);

    public TimeSpan KeepAliveTimeout { get; init; } = TimeSpan.FromSeconds(15);

    public Func<LorrirexSyncRequest, CancellationToken, ValueTask<LorrirexSyncResponse>>? SyncAsync { get; init; }

    public ConversationSyncTracker? SyncTracker { get; init; }

    public TimeSpan SyncGapGrace { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Nullable with no default, unlike MaxPayloadBytes, so leaving it unset gives null.
    /// </summary>
    public int? MaxInboundMessageBytes { get; init; }

    /// <summary>
    /// 1048576 bytes is 1 MiB (1024 × 1024).
    /// </summary>
    public int MaxPayloadBytes { get; init; } = 1048576;
}
