/*
 * Checks sign-in through the SSO flow of the chat service against StandInServer started with a
 * sign-in provider. The browser step is replaced by FormFillingBrowser, which either cancels or
 * posts a name and returns the code from the redirect. A cancelled run must fail with the
 * browser's message, and a completed one must sign in as the name that was posted.
 */
using System.Web;
using Lorrirex.Client.Services;
using Lorrirex.Tests.Client;
using Lorrirex.Tests.Server;

namespace Lorrirex.Tests.ClientSso;

/// <summary>The SSO sign-in through LorrirexChatService against the server stand-in with its sign-in provider on.</summary>
[Collection("LORRIREX_DATA_DIR")]
public sealed class ChatServiceSsoTests : IAsyncLifetime
{
    private readonly ClientDataDirectory _dataDirectory = new();
    private StandInServer _server = null!;

    public async Task InitializeAsync()
    {
        _server = await StandInServer.StartAsync("--Lorrirex:SsoProvider", "Stand-in SSO");
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _dataDirectory.Dispose();
    }

    [Fact]
    public async Task SsoSignsInAsTheNameEnteredInTheBrowser()
    {
        var serverUrl = _server.NewClient().BaseAddress!.AbsoluteUri;
        // A browser with no name returns no code, and the service passes its message on as
        // ErrorMessage.
        await using (var cancelled = ClientDataDirectory.NewChatService(new FormFillingBrowser(null)))
        {
            Assert.False(await cancelled.LoginWithSsoAsync(serverUrl));
            Assert.Equal("Sign-in was cancelled.", cancelled.ErrorMessage);
        }

        await using var chat = ClientDataDirectory.NewChatService(new FormFillingBrowser("carol"));

        Assert.True(await chat.LoginWithSsoAsync(serverUrl));

        Assert.Equal("carol", chat.CurrentUser!.UserName);
        Assert.Null(chat.ErrorMessage);
    }

    /// <summary>The system browser: posts the name on the start page and hands back the code from the redirect, or cancels without a name.</summary>
    private sealed class FormFillingBrowser(string? name) : ISsoBrowserAuthenticator
    {
        /// <summary>
        /// The address given to createStartUri is never contacted; only the Location header of the
        /// server's answer is read.
        /// </summary>
        public async Task<SsoBrowserResult> AuthenticateAsync(Func<string, Uri> createStartUri, CancellationToken cancellationToken = default)
        {
            if (name is null)
            {
                return new SsoBrowserResult(null, "Sign-in was cancelled.");
            }

            // Redirects are not followed, so the 3xx answer and its Location header stay readable.
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var response = await browser.PostAsync(createStartUri("http://127.0.0.1:43210/sso/"), new FormUrlEncodedContent([KeyValuePair.Create("name", name)]), cancellationToken);
            return new SsoBrowserResult(HttpUtility.ParseQueryString(response.Headers.Location!.Query).Get("code"), null);
        }
    }
}
