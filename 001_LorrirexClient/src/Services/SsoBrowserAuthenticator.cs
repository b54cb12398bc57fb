using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Storage;

namespace Lorrirex.Client.Services;

/// <summary>Result of a system-browser SSO round trip.</summary>
/// <param name="Code">The one-time code from the callback, or <c>null</c> when sign-in did not complete.</param>
/// <param name="Error">A user-facing reason when <paramref name="Code"/> is <c>null</c>; otherwise <c>null</c>.</param>
public sealed record SsoBrowserResult(string? Code, string? Error);

/// <summary>
/// Runs the SSO sign-in through <see cref="WebAuthenticator"/>, which opens the user's browser and captures
/// the <c>lorrirex://sso-callback</c> redirect.
/// </summary>
public sealed class WebAuthenticatorSsoAuthenticator : ISsoBrowserAuthenticator
{
    /// <summary>The callback URI the browser redirects to when sign-in finishes.</summary>
    public const string CallbackUri = "lorrirex://sso-callback";

    /// <summary>
    /// Asks the caller to build the start URI around the fixed callback, so the identity provider
    /// redirects to the scheme this app registers. Returns a result for cancellation and
    /// unsupported platforms instead of throwing.
    /// </summary>
    public async Task<SsoBrowserResult> AuthenticateAsync(
        Func<string, Uri> createStartUri,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var options = new WebAuthenticatorOptions
            {
                Url = createStartUri(CallbackUri),
                CallbackUrl = new Uri(CallbackUri),
            };

            // The cancellation token is not passed on, so a caller cannot cancel this wait; only
            // the user closing the browser ends it early.
            WebAuthenticatorResult result = await WebAuthenticator.Default.AuthenticateAsync(options);

            result.Properties.TryGetValue("code", out string? code);
            result.Properties.TryGetValue("error", out string? error);

            // A missing or blank code always yields a failure, even when no error text came back,
            // so a caller never sees both values null.
            return string.IsNullOrWhiteSpace(code)
                ? new SsoBrowserResult(null, string.IsNullOrWhiteSpace(error) ? "Sign-in did not complete." : error)
                : new SsoBrowserResult(code, null);
        }
        catch (TaskCanceledException)
        {
            // Closing or dismissing the browser surfaces as a cancelled task, which is reported as
            // a plain cancellation message.
            return new SsoBrowserResult(null, "Sign-in was cancelled.");
        }
        catch (PlatformNotSupportedException)
        {
            return new SsoBrowserResult(null, "SSO sign-in is not supported on this platform.");
        }
    }
}

/// <summary>
/// Desktop browser bridge for the SSO sign-in.
///
/// Starts a single-shot <see cref="HttpListener"/> bound to <c>127.0.0.1</c> on an ephemeral port, opens the
/// start URI in the system default browser through <c>Launcher.OpenAsync</c>, and waits for the browser to
/// redirect back to <c>http://127.0.0.1:&lt;port&gt;/sso/</c>.
///
/// The listener serves one request and is disposed afterwards; a 5-minute timeout bounds resource use if the
/// user abandons sign-in.
/// </summary>
public sealed class LoopbackSsoBrowserAuthenticator : ISsoBrowserAuthenticator
{
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The redirect URI is loopback with a fresh port per call, so the start URI must be built from
    /// the value passed to createStartUri, not from a fixed address.
    /// </summary>
    public async Task<SsoBrowserResult> AuthenticateAsync(
        Func<string, Uri> createStartUri,
        CancellationToken cancellationToken = default)
    {
        using HttpListener listener = new();

        // The port comes from a probe that has already released it, so Start below can still fail
        // if another process takes it first; that case returns an error result.
        int port = ReserveEphemeralPort();
        string redirectUri = $"http://127.0.0.1:{port}/sso/";
        // HttpListener prefixes must end with a slash, and only paths under /sso/ are served.
        listener.Prefixes.Add(redirectUri);

        try
        {
            listener.Start();
        }
        catch (HttpListenerException exception)
        {
            return new SsoBrowserResult(null, "Could not open the local sign-in listener. " + exception.Message);
        }

        try
        {
            bool opened = await Launcher.Default.OpenAsync(createStartUri(redirectUri));

            if (!opened)
            {
                // No browser → no sign-in. Fail fast rather than sitting out the timeout.
                return new SsoBrowserResult(null, "Could not open the system browser.");
            }

            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            // The timeout is linked to the caller's token, so either source ends the wait and both
            // give the same message.
            timeout.CancelAfter(SignInTimeout);

            HttpListenerContext context;

            try
            {
                // GetContextAsync itself cannot be cancelled; WaitAsync stops the wait, and Stop
                // in the finally block ends the pending accept.
                context = await listener.GetContextAsync().WaitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return new SsoBrowserResult(null, "Sign-in timed out or was cancelled.");
            }

            NameValueCollection query = HttpUtility.ParseQueryString(
                context.Request.Url?.Query ?? string.Empty);

            string? code = query.Get("code");
            string? error = query.Get("error");

            // The page reports success whenever a code parameter is present, even an empty one,
            // while the result below also needs it to be non-blank.
            await WriteCompletionPageAsync(context.Response, code is not null).ConfigureAwait(false);

            return string.IsNullOrWhiteSpace(code)
                ? new SsoBrowserResult(null, string.IsNullOrWhiteSpace(error) ? "Sign-in did not complete." : error)
                : new SsoBrowserResult(code, null);
        }
        finally
        {
            // Stop is wrapped because the listener may already be disposed; the using declaration
            // disposes it again afterwards.
            try
            {
                listener.Stop();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Binds a throwaway <see cref="System.Net.Sockets.TcpListener"/> to port 0 to learn a free ephemeral
    /// port, then releases it. There is a small window where another app could grab the port before the
    /// <see cref="HttpListener"/> binds.
    /// </summary>
    private static int ReserveEphemeralPort()
    {
        // Port 0 asks the operating system for any free port on the loopback address.
        System.Net.Sockets.TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();

        try
        {
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        finally
        {
            probe.Stop();
        }
    }

    private static async Task WriteCompletionPageAsync(HttpListenerResponse response, bool success)
    {
        string html = success
            ? "<html><body style=\"font-family:sans-serif;text-align:center;padding-top:80px\">" +
              "<h2>Signed in</h2><p>You can close this window and return to Lorrirex.</p></body></html>"
            : "<html><body style=\"font-family:sans-serif;text-align:center;padding-top:80px\">" +
              "<h2>Sign-in failed</h2><p>Return to Lorrirex and try again.</p></body></html>";

        byte[] bytes = Encoding.UTF8.GetBytes(html);
        response.ContentType = "text/html; charset=utf-8";
        // Setting the length before writing lets the browser see the page as complete once the
        // bytes arrive.
        response.ContentLength64 = bytes.Length;

        try
        {
            await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
            response.OutputStream.Close();
        }
        catch (HttpListenerException)
        {
            // Browser may have closed the connection before the page finished writing; the code already
            // arrived on the request — ignore.
        }
    }
}
