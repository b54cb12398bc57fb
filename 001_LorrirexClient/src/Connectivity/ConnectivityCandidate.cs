namespace Lorrirex.Client.Connectivity;

/// <summary>Timing for the next attempt at a connection path.</summary>
public static class ConnectivityCandidate
{
    /// <summary>
    /// The server's Retry-After stretched by up to half again at random, so clients turned away
    /// together do not all come back at the same moment.
    /// </summary>
    public static TimeSpan JitteredRetryAfter(TimeSpan retryAfter) =>
        retryAfter + TimeSpan.FromMilliseconds(retryAfter.TotalMilliseconds * 0.5 * Random.Shared.NextDouble());
}
