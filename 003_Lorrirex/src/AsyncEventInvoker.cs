using Microsoft.Extensions.Logging;

namespace Lorrirex;

/// <summary>
/// Invokes an <see cref="AsyncEventHandler{TSender,TArgs}"/> multicast one subscriber at a time, awaiting
/// each **in order**, and isolates the subscribers from one another: a subscriber that faults is logged and
/// skipped, and the remaining subscribers still run. Unlike raising the event directly, no subscriber is
/// missed because an earlier one threw, and the publisher is never made to fail by a misbehaving observer.
/// </summary>
internal static class AsyncEventInvoker
{
    public static async ValueTask InvokeAsync<TSender, TArgs>(
        AsyncEventHandler<TSender, TArgs>? handlers,
        TSender sender,
        TArgs args,
        ILogger? logger,
        CancellationToken cancellationToken)
        where TArgs : EventArgs
    {
        // With no subscribers there is nothing to invoke and nothing to log.
        if (handlers is null)
            return;

        // GetInvocationList takes a snapshot, so subscribers added or removed during the loop do
        // not affect this call.
        foreach (AsyncEventHandler<TSender, TArgs> handler in handlers.GetInvocationList())
        {
            try
            {
                // Awaiting inside the try catches both a synchronous throw and a faulted task.
                // Each subscriber finishes before the next one starts, so a slow one delays the
                // rest.
                await handler(sender, args, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Without a logger a failing subscriber is passed over with no trace.
                logger?.LogError(ex, "An event subscriber threw while handling {EventArgsType}; other subscribers are unaffected.", typeof(TArgs).Name);
            }
        }
    }
}
