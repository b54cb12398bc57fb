namespace Lorrirex;

/// <summary>
/// Serializes async critical sections keyed by an arbitrary string, ordinally. A fixed pool of
/// <see cref="SemaphoreSlim"/> stripes keeps memory constant; two keys contend only when they hash to
/// the same stripe.
/// </summary>
internal sealed class StripedAsyncLock
{
    private readonly SemaphoreSlim[] _stripes;

    public StripedAsyncLock(int stripes = 256)
    {
        // At least one stripe is required so the modulo below never divides by zero.
        ArgumentOutOfRangeException.ThrowIfLessThan(stripes, 1);
        _stripes = [.. Enumerable.Range(0, stripes).Select(_ => new SemaphoreSlim(1, 1))];
    }

    public async ValueTask<Releaser> AcquireAsync(string key, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The uint cast keeps the index non-negative: a hash of -1 becomes 4294967295, which is
        // 255 with 256 stripes. Ordinal string hashes can differ between processes, so the
        // key-to-stripe mapping holds only within one process.
        SemaphoreSlim stripe = _stripes[(int)((uint)StringComparer.Ordinal.GetHashCode(key) % (uint)_stripes.Length)];
        // If the wait is cancelled it throws before acquiring, and no Releaser exists to release.
        await stripe.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(stripe);
    }

    public readonly struct Releaser : IDisposable
    {
        private readonly SemaphoreSlim _stripe;
        internal Releaser(SemaphoreSlim stripe) => _stripe = stripe;
        /// <summary>
        /// A default Releaser has no stripe, so disposing it does nothing.
        /// </summary>
        public void Dispose() => _stripe?.Release();
    }
}
