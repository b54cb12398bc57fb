using Lorrirex.Client.Services;

namespace Lorrirex.Tests.Client;

/// <summary>
/// A data folder of its own for the clients of one test, set as LORRIREX_DATA_DIR and deleted after.
/// The variable is one per process, so every test class that uses this joins the collection
/// "LORRIREX_DATA_DIR" and runs alone.
/// </summary>
public sealed class ClientDataDirectory : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), "lorrirex-client-tests-" + Guid.NewGuid().ToString("N"));

    public ClientDataDirectory() => Environment.SetEnvironmentVariable("LORRIREX_DATA_DIR", _path);

    /// <summary>LorrirexChatService as the client host builds it.</summary>
    public static LorrirexChatService NewChatService(ISsoBrowserAuthenticator? ssoAuthenticator = null) =>
        new(
            new LorrirexApiClient(new HttpClient(new RequestTimeoutHandler(new HttpClientHandler())) { Timeout = Timeout.InfiniteTimeSpan }),
            new SecureSessionStorage(),
            new NullBleMeshRadio(),
            ssoAuthenticator ?? new LoopbackSsoBrowserAuthenticator());

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LORRIREX_DATA_DIR", null);
        if (Directory.Exists(_path))
        {
            Directory.Delete(_path, recursive: true);
        }
    }
}
