// Stand-in for the sign-in provider behind the Lorrirex server's SSO, which is not part of this code:
// it asks which name to sign in as and trusts the answer. SSO is on when the setting
// Lorrirex:SsoProvider names the provider (the name the login page shows), e.g.
//   dotnet run --project stubs/LorrirexServer -- --Lorrirex:SsoProvider "Stand-in SSO"
// GET auth/oidc/start?redirect_uri=<loopback>[&code_challenge=<S256>&code_challenge_method=S256] shows a
// one-field form; posting it redirects to redirect_uri?code=<one-time code>. POST auth/oidc/exchange checks
// the code and the PKCE verifier and signs in through LoginExternalAsync, with the entered name as subject.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace Lorrirex.Server;

public static class OidcEndpoints
{
    /// <summary>The issuer of every identity this provider vouches for.</summary>
    public const string Issuer = "lorrirex-stand-in-sso";
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(2);

    /// <summary>The provider's display name, or null when SSO is off.</summary>
    public static string? Provider(IConfiguration configuration) =>
        configuration["Lorrirex:SsoProvider"] is { } provider && !string.IsNullOrWhiteSpace(provider) ? provider.Trim() : null;

    public static void Map(RouteGroupBuilder api, IConfiguration configuration)
    {
        var provider = Provider(configuration);
        api.MapGet("auth/oidc/config", () => new LorrirexOidcConfigResponse(provider is not null, provider));
        if (provider is null)
        {
            return;
        }

        var codes = new ConcurrentDictionary<string, PendingCode>(StringComparer.Ordinal);
        api.MapGet("auth/oidc/start", (HttpContext http) => Start(http, provider, null, codes));
        // The form posts to the page's own address, query included.
        api.MapPost("auth/oidc/start", async (HttpContext http, CancellationToken cancellationToken) =>
            Start(http, provider, http.Request.HasFormContentType ? (await http.Request.ReadFormAsync(cancellationToken))["name"].ToString() : null, codes));
        api.MapPost("auth/oidc/exchange", async (LorrirexOidcExchangeRequest request, HttpContext http, ServerState state) =>
        {
            if (!codes.TryRemove(request.Code ?? string.Empty, out var pending) || pending.ExpiresAt < DateTimeOffset.UtcNow)
            {
                return LorrirexServerHost.Error(StatusCodes.Status400BadRequest, "The sign-in code is unknown, used or expired.");
            }

            if (pending.CodeChallenge is not null
                && (request.CodeVerifier is null || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(request.CodeVerifier))) != pending.CodeChallenge))
            {
                return LorrirexServerHost.Error(StatusCodes.Status400BadRequest, "The code verifier does not match the code challenge.");
            }

            return Results.Ok(await state.Auth.LoginExternalAsync(
                new LorrirexExternalLoginRequest(
                    Issuer, pending.Name, DisplayName: pending.Name, PreferredUserName: pending.Name,
                    DeviceId: request.DeviceId, DeviceName: request.DeviceName, DevicePublicKey: request.DevicePublicKey),
                http.RemoteAddress(), http.RequestAborted));
        });
    }

    /// <summary>Without a name, the form asking for one; with it, the redirect that hands the client a code.</summary>
    private static IResult Start(HttpContext http, string provider, string? name, ConcurrentDictionary<string, PendingCode> codes)
    {
        var query = http.Request.Query;
        var redirectUri = query["redirect_uri"].ToString();
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) || redirect.Scheme != Uri.UriSchemeHttp || !redirect.IsLoopback)
        {
            return LorrirexServerHost.Error(StatusCodes.Status400BadRequest, "redirect_uri must be an http address on this machine.");
        }

        var codeChallenge = query["code_challenge"].ToString();
        if (codeChallenge.Length > 0 && query["code_challenge_method"] != "S256")
        {
            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, "error", "Only the S256 code challenge method is supported."));
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            var title = WebUtility.HtmlEncode($"Sign in with {provider}");
            return Results.Content(
                $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>" +
                "<form method=\"post\"><label>Sign in as <input name=\"name\" required autofocus></label> <button type=\"submit\">Sign in</button></form></body></html>",
                "text/html; charset=utf-8");
        }

        var now = DateTimeOffset.UtcNow;
        foreach (var (staleCode, _) in codes.Where(entry => entry.Value.ExpiresAt < now))
        {
            codes.TryRemove(staleCode, out _);
        }

        var code = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        codes[code] = new PendingCode(name.Trim(), codeChallenge.Length > 0 ? codeChallenge : null, now + CodeLifetime);
        return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, "code", code));
    }

    private sealed record PendingCode(string Name, string? CodeChallenge, DateTimeOffset ExpiresAt);
}
