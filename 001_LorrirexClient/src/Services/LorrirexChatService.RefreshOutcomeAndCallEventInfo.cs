/*
 * Defines a private three-way refresh result for the chat service, and a record holding a call's
 * kind, video flag and optional duration.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using Lorrirex.Storage.Sqlite;

namespace Lorrirex.Client.Services;

public sealed partial class LorrirexChatService : IAsyncDisposable
{
    private enum RefreshOutcome
    {
        Refreshed,
        Rejected,
        Unavailable
    }
}

public sealed record CallEventInfo(string Kind, bool Video, int? DurationSeconds);
