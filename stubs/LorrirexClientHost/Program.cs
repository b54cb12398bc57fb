// Stand-in for the MAUI BlazorWebView window the desktop client runs in on Windows: an ASP.NET Core
// Blazor Server host that registers the client's services as MauiProgram.cs does (with the
// non-Windows implementations) and renders the client's Routes in interactive server mode, so the
// client runs in a browser. LorrirexChatService is a singleton, so one host process is one signed-in
// user, as one desktop app is. It binds the address given with --urls (127.0.0.1 only).
//   LORRIREX_SERVER_URL=http://127.0.0.1:5080 LORRIREX_DATA_DIR=/tmp/alice dotnet run --project stubs/LorrirexClientHost -- --urls http://127.0.0.1:5000
// LORRIREX_SERVER_URL is the server the sign-in page offers; LORRIREX_DATA_DIR holds the client's
// data (see stubs/Maui).
using Lorrirex;
using Lorrirex.Client.Services;
using Lorrirex.ClientHost;

var builder = WebApplication.CreateBuilder(args);
// The client's wwwroot (css, js, logo) is served at the site root from the build, in every environment.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

builder.Services.AddSingleton<IWindowChrome, NullWindowChrome>();
builder.Services.AddSingleton(new LorrirexServerApiOptions { BaseAddress = CreateDefaultServerAddress() });
builder.Services.AddSingleton(_ => new HttpClient(new RequestTimeoutHandler(new HttpClientHandler()))
{
    Timeout = Timeout.InfiniteTimeSpan
});
builder.Services.AddSingleton(serviceProvider => new LorrirexApiClient(serviceProvider.GetRequiredService<HttpClient>())
{
    BaseAddress = serviceProvider.GetRequiredService<LorrirexServerApiOptions>().BaseAddress
});
builder.Services.AddSingleton<ISessionStorage, SecureSessionStorage>();
builder.Services.AddSingleton<IBleMeshRadio, NullBleMeshRadio>();
builder.Services.AddSingleton<ISsoBrowserAuthenticator, LoopbackSsoBrowserAuthenticator>();
builder.Services.AddSingleton<LorrirexChatService>();
builder.Services.AddSingleton<AdminApi>();
builder.Services.AddScoped<CallInterop>();
builder.Services.AddSingleton<NotificationSettings>();
builder.Services.AddSingleton<INotificationService, NullNotificationService>();
builder.Services.AddSingleton<NotificationCoordinator>();
builder.Services.AddSingleton<ServerVersionProbe>();
builder.Services.AddSingleton<IUpdateService, NoOpUpdateService>();

var app = builder.Build();
// An address no page answers shows the client's not-found page, as its router does inside the window.
app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<HostDocument>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(Lorrirex.Client.Components.Routes).Assembly);
app.Run();

static Uri CreateDefaultServerAddress() =>
    Uri.TryCreate(Environment.GetEnvironmentVariable("LORRIREX_SERVER_URL"), UriKind.Absolute, out var configured)
        ? configured
        : new Uri(LorrirexClientDefaults.ServerUrl);
