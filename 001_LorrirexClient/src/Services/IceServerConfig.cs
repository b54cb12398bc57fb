using System.Collections.Generic;

namespace Lorrirex.Client.Services;

/// <summary>
/// ICE (STUN/TURN) server configuration handed to the WebView's WebRTC stack.
/// </summary>
public sealed record IceServerConfig(
    IReadOnlyList<string> Urls,
    string? Username = null,
    string? Credential = null);
