// Stand-in for the MAUI platform API (Microsoft.Maui.Authentication) off Windows. This host registers
// no app URI scheme for the sign-in redirect, so the web authenticator is not supported here.
namespace Microsoft.Maui.Authentication;

public sealed class WebAuthenticatorOptions
{
    public Uri? Url { get; set; }

    public Uri? CallbackUrl { get; set; }
}

public sealed class WebAuthenticatorResult
{
    public Dictionary<string, string> Properties { get; } = [];
}

public sealed class WebAuthenticator
{
    public static WebAuthenticator Default { get; } = new();

    public Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions options) =>
        throw new PlatformNotSupportedException("No app URI scheme is registered for " + options.CallbackUrl + " on this host.");
}
