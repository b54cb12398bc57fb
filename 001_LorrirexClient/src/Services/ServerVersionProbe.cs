/*
 * Reads the server URL from stored session data, asks that server for its version over HTTP, and
 * turns the answer into an UpdateStatus for the running client. A client below the server's
 * minimum gets a blocked status, and a parseable latest version newer than the client gets an
 * offer. Anything else reports up to date, including no stored URL, a failed request, an empty
 * body, or an error. A cancellation requested through the caller's token is rethrown rather than
 * reported as up to date.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;

namespace Lorrirex.Client.Services;

/// <summary>
/// Asks the configured server for its version and turns it into an <see cref="UpdateStatus"/>.
/// Used by every platform; the Windows service layers Velopack on top for self-update.
/// </summary>
public sealed class ServerVersionProbe
{
    private readonly ISessionStorage _sessionStorage;
    private readonly ILogger<ServerVersionProbe>? _logger;

    public ServerVersionProbe(ISessionStorage sessionStorage, ILogger<ServerVersionProbe>? logger = null)
    {
        _sessionStorage = sessionStorage ?? throw new ArgumentNullException(nameof(sessionStorage));
        _logger = logger;
    }

    public async ValueTask<UpdateStatus> CheckAsync(string clientVersion, CancellationToken cancellationToken = default)
    {
        var serverUrl = await TryGetServerUrlAsync(cancellationToken).ConfigureAwait(false);
        // Without a stored URL there is no server to ask, so the client is treated as up to date.
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return UpdateStatus.UpToDate(clientVersion);
        }

        try
        {
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // A trailing slash on the stored URL is dropped, so exactly one slash joins it to the
            // api/v1/version path.
            var url = serverUrl.TrimEnd('/') + "/api/v1/version";
            using var response = await httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return UpdateStatus.UpToDate(clientVersion);
            }

            var version = await response.Content.ReadFromJsonAsync<LorrirexVersionResponse>(cancellationToken)
                .ConfigureAwait(false);
            if (version is null)
            {
                return UpdateStatus.UpToDate(clientVersion);
            }

            // Blocking depends only on the minimum version; when the server names no latest
            // version, the minimum is offered instead.
            if (!LorrirexVersion.IsClientSupported(clientVersion, version.MinimumClientVersion))
            {
                return new UpdateStatus(
                    UpdateAvailable: true,
                    CurrentVersion: clientVersion,
                    AvailableVersion: version.LatestClientVersion ?? version.MinimumClientVersion,
                    Blocked: true,
                    Message: $"This server requires Lorrirex {version.MinimumClientVersion} or newer. " +
                             $"You are running {clientVersion}.");
            }

            var latest = version.LatestClientVersion;
            // If either version fails to parse, no offer is made; the latest must be strictly
            // greater, so equal versions report up to date.
            if (!string.IsNullOrWhiteSpace(latest) &&
                LorrirexVersion.TryParse(latest, out var latestVersion) &&
                LorrirexVersion.TryParse(clientVersion, out var currentVersion) &&
                latestVersion > currentVersion)
            {
                return new UpdateStatus(true, clientVersion, latest, false, $"Lorrirex {latest} is available.");
            }

            return UpdateStatus.UpToDate(clientVersion);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The 10 second timeout also ends in a cancellation, but not the caller's.
            _logger?.LogDebug(ex, "Server version check failed; continuing without it.");
            return UpdateStatus.UpToDate(clientVersion);
        }
    }

    private async ValueTask<string?> TryGetServerUrlAsync(CancellationToken cancellationToken)
    {
        try
        {
            var session = await _sessionStorage.LoadAsync().ConfigureAwait(false);
            // An active session's URL wins; otherwise the last server URL used is tried, which may
            // itself be empty.
            if (session is not null && !string.IsNullOrEmpty(session.ServerUrl))
            {
                return session.ServerUrl;
            }

            return await _sessionStorage.LoadLastServerUrlAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogDebug(ex, "Could not read the stored server URL.");
            return null;
        }
    }
}
