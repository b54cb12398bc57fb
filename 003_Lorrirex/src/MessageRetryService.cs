using Microsoft.Extensions.Logging;

namespace Lorrirex;

public sealed class MessageRetryOptions
{
    /// <summary>Time between two passes over the pending messages.</summary>
    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Most pending messages resent in one pass.</summary>
    public int BatchSize { get; init; } = 50;
}

/// <summary>
/// Resends the store's pending outgoing messages (<see cref="DeliveryStatus.Queued"/> or
/// <see cref="DeliveryStatus.Sending"/>) in the background, once per interval, until disposed.
/// </summary>
public sealed class MessageRetryService : IAsyncDisposable
{
    private readonly LorrirexMessagingClient _messaging;
    private readonly IMessageStore _store;
    private readonly MessageRetryOptions _options;
    private readonly ILogger<MessageRetryService>? _logger;
    private readonly CancellationTokenSource _stopping = new();
    private Task? _loop;

    public MessageRetryService(
        LorrirexMessagingClient messaging,
        IMessageStore store,
        MessageRetryOptions? options = null,
        ILogger<MessageRetryService>? logger = null)
    {
        _messaging = messaging ?? throw new ArgumentNullException(nameof(messaging));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _options = options ?? new MessageRetryOptions();
        _logger = logger;
    }

    /// <summary>Starting again while the loop runs does nothing.</summary>
    public void Start() => _loop ??= RunAsync(_stopping.Token);

    private async ValueTask RetryPendingAsync(CancellationToken cancellationToken)
    {
        foreach (var message in await _store.GetPendingAsync(_options.BatchSize, cancellationToken).ConfigureAwait(false))
        {
            await _messaging.ResendAsync(message.Envelope.MessageId, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(_options.Interval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    await RetryPendingAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // A failing pass is logged; the next tick tries again.
                    _logger?.LogWarning(exception, "Message retry pass failed.");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _stopping.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
        {
            await _loop.ConfigureAwait(false);
        }

        _stopping.Dispose();
    }
}
