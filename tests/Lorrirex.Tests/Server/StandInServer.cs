/*
 * Hosts the server program in-process for tests. StartAsync gives LorrirexServerHost a loopback
 * URL on port 0, a new temporary file-store folder and warning-level logging, followed by any
 * extra arguments. Clients made by NewClient point at the bound URL and are tracked, so
 * DisposeAsync can dispose them before it stops the app and deletes the folder.
 */
using Lorrirex.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Lorrirex.Tests.Server;

/// <summary>The server stand-in, started in-process on 127.0.0.1 port 0 with a files folder of its own.</summary>
internal sealed class StandInServer : IAsyncDisposable
{
    /// <summary>
    /// Every user registered here gets this password, so tests can log in again by name alone.
    /// </summary>
    public const string Password = "correct-horse-battery";
    private readonly WebApplication _app;
    private readonly string _filesPath;
    private readonly List<HttpClient> _httpClients = [];

    private StandInServer(WebApplication app, string filesPath)
    {
        _app = app;
        _filesPath = filesPath;
    }

    /// <summary>
    /// Resolved from the app's services on each access, letting tests read and write server state
    /// directly.
    /// </summary>
    public ServerState State => _app.Services.GetRequiredService<ServerState>();

    public static async Task<StandInServer> StartAsync(params string[] args)
    {
        // A GUID in the folder name keeps servers started by different tests from sharing files.
        var filesPath = Path.Combine(Path.GetTempPath(), "lorrirex-tests-" + Guid.NewGuid().ToString("N"));
        var app = await LorrirexServerHost.StartAsync(
            ["--urls", "http://127.0.0.1:0", "--Lorrirex:FileStorePath", filesPath, "--Logging:LogLevel:Default", "Warning", .. args]);
        return new StandInServer(app, filesPath);
    }

    public LorrirexApiClient NewClient()
    {
        // With port 0 the real port is known only after start, so the base address comes from the
        // app's single bound URL.
        var http = new HttpClient { BaseAddress = new Uri(_app.Urls.Single()) };
        _httpClients.Add(http);
        return new LorrirexApiClient(http);
    }

    /// <summary>Registers the user and returns a client signed in as them.</summary>
    public async Task<(LorrirexApiClient Api, LorrirexAuthResponse Auth)> RegisterAsync(string userName)
    {
        var api = NewClient();
        // The display name is the user name upper-cased, so "alice" becomes "ALICE".
        var auth = await api.RegisterAsync(new LorrirexRegisterRequest(userName, userName.ToUpperInvariant(), Password, "test device"));
        api.AccessToken = auth.AccessToken;
        return (api, auth);
    }

    /// <summary>Stores a message as the socket will, for the calls that read the message store.</summary>
    public async Task<MessageEnvelope> AppendAsync(string conversationId, LorrirexUser sender, string payloadType, byte[] payload)
    {
        // The message is addressed to the conversation as a group recipient and stored as
        // Received, without going out to any socket.
        var envelope = MessageEnvelope.Create(conversationId, sender.Address, MessageRecipient.Group(conversationId), payloadType, payload);
        await State.Messages.AppendAsync(StoredMessage.Incoming(envelope, DeliveryStatus.Received));
        return envelope;
    }

    public async ValueTask DisposeAsync()
    {
        _httpClients.ForEach(http => http.Dispose());
        await _app.StopAsync();
        await _app.DisposeAsync();
        // The folder is removed last, after the app has stopped, and is skipped if nothing ever
        // created it.
        if (Directory.Exists(_filesPath))
        {
            Directory.Delete(_filesPath, recursive: true);
        }
    }
}
