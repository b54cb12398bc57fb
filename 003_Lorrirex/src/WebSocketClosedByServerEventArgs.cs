/*
 * Event data for a server-side WebSocket close, holding the close status and its description text.
 */
using System.Net.WebSockets;

namespace Lorrirex;

public sealed class WebSocketClosedByServerEventArgs : EventArgs
{
    public WebSocketClosedByServerEventArgs(
        WebSocketCloseStatus closeStatus,
        string description,
        bool reconnect)
    {
        CloseStatus = closeStatus;
        Description = description;
        Reconnect = reconnect;
    }

    public WebSocketCloseStatus CloseStatus { get; }

    public string Description { get; }

    /// <summary>
    /// Unlike the other properties, this has a public setter, so handlers can overwrite the
    /// constructor's value.
    /// </summary>
    public bool Reconnect { get; set; }
}
