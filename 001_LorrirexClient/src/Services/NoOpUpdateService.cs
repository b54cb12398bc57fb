using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lorrirex.Client.Services;

/// <summary>
/// The update service for platforms without an in-place updater: it still asks the server for the update
/// status but can never apply an update. See <see cref="IUpdateService"/>.
/// </summary>
public sealed class NoOpUpdateService : IUpdateService
{
    /// <summary>
    /// Version checks still go through the server, so this platform can report available or blocked
    /// updates without installing them.
    /// </summary>
    private readonly ServerVersionProbe _probe;

    public NoOpUpdateService(ServerVersionProbe probe)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
    }

    public bool SupportsSelfUpdate => false;

    public string CurrentVersion => LorrirexVersion.Product;

    /// <summary>
    /// The result comes entirely from the probe, using the product version as the current version.
    /// </summary>
    public async ValueTask<UpdateStatus> CheckAsync(CancellationToken cancellationToken = default)
    {
        return await _probe.CheckAsync(CurrentVersion, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Never applies an update.</summary>
    public ValueTask<bool> ApplyUpdateAndRestartAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult(false);
}
