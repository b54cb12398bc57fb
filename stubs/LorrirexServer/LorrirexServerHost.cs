// Stand-in for the Lorrirex server: builds the host, binds the options and maps every endpoint.
namespace Lorrirex.Server;

/// <summary>
/// Builds the stand-in server. Program.cs runs it; tests start it in-process with
/// "--urls http://127.0.0.1:0" and read the bound address from <c>app.Urls</c>.
/// </summary>
public static class LorrirexServerHost
{
    private const string DefaultUrls = "http://127.0.0.1:5080";
    private static readonly object PrincipalKey = new();

    public static async Task<WebApplication> StartAsync(string[] args, CancellationToken cancellationToken = default)
    {
        var app = await BuildAsync(args, cancellationToken);
        await app.StartAsync(cancellationToken);
        return app;
    }

    public static async Task<WebApplication> BuildAsync(string[] args, CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateBuilder(args);
        // The command line keeps only the last of repeated keys, so every "--admin name" is
        // appended to Lorrirex:AdminUserNames here.
        var admins = args.Where((arg, index) => index > 0 && args[index - 1] == "--admin").ToArray();
        var configuredAdmins = builder.Configuration.GetSection("Lorrirex:AdminUserNames").GetChildren().Count();
        var settings = admins.Select((name, index) => KeyValuePair.Create($"Lorrirex:AdminUserNames:{configuredAdmins + index}", (string?)name)).ToList();
        if (string.IsNullOrWhiteSpace(builder.Configuration["Lorrirex:FileStorePath"]))
        {
            settings.Add(KeyValuePair.Create("Lorrirex:FileStorePath", (string?)Path.Combine(Path.GetTempPath(), "lorrirex-server-files")));
        }

        builder.Configuration.AddInMemoryCollection(settings);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls(DefaultUrls);
        }

        var options = builder.Configuration.GetSection("Lorrirex").Get<LorrirexHostOptions>() ?? new LorrirexHostOptions();
        builder.Services.AddSingleton(services => new ServerState(options, services.GetRequiredService<ILoggerFactory>()));

        var app = builder.Build();
        await app.Services.GetRequiredService<ServerState>().Auth.EnsureAdminAccountsAsync(cancellationToken);
        app.Use(MapErrorsAsync);
        app.UseWebSockets();

        var api = app.MapGroup("api/v1");
        api.MapGet("version", () => new LorrirexVersionResponse(
            LorrirexVersion.Product, LorrirexVersion.Build, LorrirexVersion.Protocol,
            MinimumClientVersion: string.Empty, LatestClientVersion: LorrirexVersion.Product, LorrirexVersion.SyncProtocol));
        AuthEndpoints.MapAnonymous(api);
        OidcEndpoints.Map(api, app.Configuration);

        var signedIn = api.MapGroup(string.Empty).AddEndpointFilter(RequireBearerAsync);
        AuthEndpoints.Map(signedIn);
        ConversationEndpoints.Map(signedIn);
        MessageFileEndpoints.Map(signedIn);
        PeopleEndpoints.Map(signedIn);
        AdminEndpoints.Map(signedIn);
        SocketEndpoints.Map(api, signedIn);
        return app;
    }

    /// <summary>After the endpoint revoked sessions, their open sockets are closed.</summary>
    public static RouteHandlerBuilder ClosingRevokedSockets(this RouteHandlerBuilder endpoint) =>
        endpoint.AddEndpointFilter(async (context, next) =>
        {
            var result = await next(context);
            var state = context.HttpContext.RequestServices.GetRequiredService<ServerState>();
            await state.Hub.CloseInactiveSessionsAsync(state.Auth);
            return result;
        });

    /// <summary>The caller behind the bearer token of a signed-in endpoint.</summary>
    public static AuthenticatedPrincipal Principal(this HttpContext http) => (AuthenticatedPrincipal)http.Items[PrincipalKey]!;

    public static string RemoteAddress(this HttpContext http) => http.Connection.RemoteIpAddress?.ToString() ?? "unknown";

    public static string? BearerToken(this HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : null;
    }

    /// <summary>The error body LorrirexApiClient reads: <c>{"error": ..., "method": ...}</c>.</summary>
    public static IResult Error(int statusCode, string error, string? method = null) =>
        Results.Json(new ErrorBody(error, method), statusCode: statusCode);

    private static async ValueTask<object?> RequireBearerAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var auth = http.RequestServices.GetRequiredService<ServerState>().Auth;
        // ValidateTokenAsync answers null, not an exception, for a missing, expired or revoked token.
        var principal = http.BearerToken() is { } token ? await auth.ValidateTokenAsync(token, http.RequestAborted) : null;
        if (principal is null)
        {
            return Error(StatusCodes.Status401Unauthorized, "The access token is missing, expired or revoked.");
        }

        http.Items[PrincipalKey] = principal;
        return await next(context);
    }

    private static async Task MapErrorsAsync(HttpContext http, RequestDelegate next)
    {
        try
        {
            await next(http);
        }
        catch (Exception exception) when (StatusFor(exception) is { } statusCode && !http.Response.HasStarted)
        {
            await Error(statusCode, exception.Message).ExecuteAsync(http);
        }
    }

    private static int? StatusFor(Exception exception) => exception switch
    {
        LorrirexConversationException conversation => conversation.Kind switch
        {
            ConversationErrorKind.NotFound => StatusCodes.Status404NotFound,
            ConversationErrorKind.Forbidden => StatusCodes.Status403Forbidden,
            ConversationErrorKind.Conflict => StatusCodes.Status409Conflict,
            _ => StatusCodes.Status400BadRequest
        },
        LorrirexAuthException or ArgumentException => StatusCodes.Status400BadRequest,
        _ => null
    };

    private sealed record ErrorBody(string Error, string? Method = null);
}
