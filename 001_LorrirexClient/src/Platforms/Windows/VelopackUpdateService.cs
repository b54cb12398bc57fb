/*
 * Decides whether an update is offered and installs it on Windows. CheckAsync first asks
 * ServerVersionProbe, and a blocked result, or an install that Velopack does not manage, is
 * returned unchanged; otherwise the Velopack feed is queried, and a newer release there replaces
 * the server's answer. The release found is kept in _pending, so ApplyUpdateAndRestartAsync can
 * download and apply it without a second query, querying again only when nothing is pending.
 */
using Lorrirex.Client.Services;
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Sources;

namespace Lorrirex.Client.Platforms.Windows;

/// <summary>
/// Windows update service: the server's own version gate first (it can block
/// an out-of-date client), then the Velopack feed for applying the update.
/// </summary>
public sealed class VelopackUpdateService : IUpdateService
{
    private readonly ServerVersionProbe _probe;
    private readonly ILogger<VelopackUpdateService>? _logger;
    /// <summary>
    /// Stays null when no feed URL is set or construction throws; SupportsSelfUpdate is then false,
    /// which keeps the null-forgiving uses of the manager below from running.
    /// </summary>
    private readonly UpdateManager? _manager;
    private UpdateInfo? _pending;

    public VelopackUpdateService(ServerVersionProbe probe, ILogger<VelopackUpdateService>? logger = null)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _logger = logger;

        var feedUrl = ClientUpdateFeed.Url;
        if (string.IsNullOrWhiteSpace(feedUrl))
        {
            _logger?.LogDebug("No update feed configured; self-update disabled.");
            return;
        }

        try
        {
            _manager = new UpdateManager(new SimpleWebSource(feedUrl));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Could not initialise the update manager.");
        }
    }

    /// <summary>
    /// Needs both a manager and an installed app; if either is missing, all feed work is skipped.
    /// </summary>
    public bool SupportsSelfUpdate => _manager?.IsInstalled == true;

    public string CurrentVersion => LorrirexVersion.Product;

    public async ValueTask<UpdateStatus> CheckAsync(CancellationToken cancellationToken = default)
    {
        // A blocked-client notice beats an update offer: without the gate the
        // user would "update" to a build that server still refuses.
        var serverStatus = await _probe.CheckAsync(CurrentVersion, cancellationToken).ConfigureAwait(false);
        if (serverStatus.Blocked || !SupportsSelfUpdate)
        {
            return serverStatus;
        }

        try
        {
            // Overwritten on every check, so a later check that finds nothing also clears an offer
            // found earlier.
            _pending = await _manager!.CheckForUpdatesAsync().ConfigureAwait(false);
            if (_pending is null)
            {
                // No newer feed release, so the server's answer stands, and that answer may still
                // offer a version.
                return serverStatus;
            }

            var version = _pending.TargetFullRelease.Version.ToString();
            return new UpdateStatus(true, CurrentVersion, version, Blocked: false,
                $"Lorrirex {version} is available.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogDebug(ex, "Update feed check failed.");
            return serverStatus;
        }
    }

    public async ValueTask<bool> ApplyUpdateAndRestartAsync(CancellationToken cancellationToken = default)
    {
        if (!SupportsSelfUpdate)
        {
            return false;
        }

        if (_pending is null)
        {
            _pending = await _manager!.CheckForUpdatesAsync().ConfigureAwait(false);
        }

        if (_pending is null)
        {
            return false;
        }

        // If the download throws, the exception leaves here before the tray is released or the
        // restart begins, so the app keeps running.
        await _manager!.DownloadUpdatesAsync(_pending).ConfigureAwait(false);

        // Tell the minimise-to-tray handler not to swallow the window
        // close below.
        WindowsTrayIcon.AllowExit();
        _manager.ApplyUpdatesAndRestart(_pending);
        return true;
    }
}
