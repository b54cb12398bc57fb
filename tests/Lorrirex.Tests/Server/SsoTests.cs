/*
 * Tests the OIDC sign-in flow against a server started with an SSO provider name. A code is
 * obtained by acting as the browser in SignInAsync. It is then exchanged through the API client
 * together with the PKCE verifier, whose base64url SHA-256 hash was sent as the challenge. The
 * tests check that one name reaches one user across sign-ins, that a failed exchange spends the
 * code, and that the start page refuses a non-loopback redirect and is absent when SSO is off.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Lorrirex.Tests.Server;

public sealed class SsoTests
{
    /// <summary>
    /// The loopback address the browser is sent back to; SignInAsync checks that the redirect
    /// begins with it followed by "?code=".
    /// </summary>
    private const string RedirectUri = "http://127.0.0.1:43210/sso/";
    /// <summary>
    /// Every sign-in uses this verifier, so Challenge always yields the same value and any exchange
    /// passing Verifier matches it.
    /// </summary>
    private const string Verifier = "a-verifier-long-enough-for-pkce-0123456789abcdef";

    [Fact]
    public async Task SigningInTwiceWithOneNameReachesOneUser()
    {
        await using var server = await StartAsync();
        var api = server.NewClient();
        var config = await api.GetServerConfigAsync();
        Assert.True(config.SsoEnabled);
        Assert.Equal("Stand-in SSO", config.SsoProvider);

        var first = await api.ExchangeOidcCodeAsync(new LorrirexOidcExchangeRequest(await SignInAsync(api, "carol"), DeviceName: "laptop", CodeVerifier: Verifier));
        // The second exchange sends no device name, yet it must resolve to the same user id, and
        // its access token must load that user's bootstrap.
        var second = await api.ExchangeOidcCodeAsync(new LorrirexOidcExchangeRequest(await SignInAsync(api, "carol"), CodeVerifier: Verifier));

        Assert.Equal("carol", first.User.UserName);
        Assert.Equal(first.User.Id, second.User.Id);
        api.AccessToken = second.AccessToken;
        Assert.Equal(first.User.Id, (await api.GetBootstrapAsync()).CurrentUser.Id);
    }

    [Fact]
    public async Task AWrongVerifierSpendsTheCode()
    {
        await using var server = await StartAsync();
        var api = server.NewClient();
        var code = await SignInAsync(api, "carol");

        // The wrong verifier fails the first exchange and spends the code, so the right verifier
        // then gets the unknown, used or expired message.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.ExchangeOidcCodeAsync(new LorrirexOidcExchangeRequest(code, CodeVerifier: "wrong")).AsTask());
        var reused = await Assert.ThrowsAsync<HttpRequestException>(() => api.ExchangeOidcCodeAsync(new LorrirexOidcExchangeRequest(code, CodeVerifier: Verifier)).AsTask());
        Assert.Equal("The sign-in code is unknown, used or expired.", reused.Message);
    }

    [Fact]
    public async Task OnlyALoopbackRedirectIsServedAndOnlyWhenSsoIsOn()
    {
        await using (var server = await StartAsync())
        {
            using var http = new HttpClient();
            // A redirect URI outside the loopback address is answered with 400.
            var response = await http.GetAsync(server.NewClient().CreateOidcStartUri("http://example.com/sso/", Challenge()));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        // A server started without the SSO argument reports SSO off in both config calls and
        // returns 404 for the start page, even with a loopback redirect.
        await using var plain = await StandInServer.StartAsync();
        var api = plain.NewClient();
        Assert.False((await api.GetServerConfigAsync()).SsoEnabled);
        Assert.False((await api.GetOidcConfigAsync()).Enabled);
        using var client = new HttpClient();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(api.CreateOidcStartUri(RedirectUri, Challenge()))).StatusCode);
    }

    /// <summary>
    /// Passing the provider name turns SSO on, and the same name is what the config reports as
    /// SsoProvider.
    /// </summary>
    private static Task<StandInServer> StartAsync() => StandInServer.StartAsync("--Lorrirex:SsoProvider", "Stand-in SSO");

    /// <summary>
    /// The S256 challenge: SHA-256 of the ASCII verifier, base64url encoded without padding.
    /// </summary>
    private static string Challenge() => Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(Verifier)));

    /// <summary>What the browser does: opens the start page, posts the name and follows the redirect to the loopback listener.</summary>
    private static async Task<string> SignInAsync(LorrirexApiClient api, string name)
    {
        // Redirects are not followed, so the 302 and its Location header can be inspected
        // directly.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var start = api.CreateOidcStartUri(RedirectUri, Challenge());
        Assert.Contains("<form method=\"post\">", await browser.GetStringAsync(start));

        // Posting the name back to the same start URI completes the sign-in, and the code is read
        // from the query of the redirect.
        using var response = await browser.PostAsync(start, new FormUrlEncodedContent([KeyValuePair.Create("name", name)]));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var location = response.Headers.Location!;
        Assert.StartsWith(RedirectUri + "?code=", location.ToString());
        return HttpUtility.ParseQueryString(location.Query).Get("code")!;
    }
}
