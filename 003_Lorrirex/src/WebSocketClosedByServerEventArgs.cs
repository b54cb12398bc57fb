namespace Lorrirex;

public sealed class WebSocketClosedByServerEventArgs : EventArgs
{
    public WebSocketClosedByServerEventArgs(
        global::System.Net.WebSockets.WebSocketCloseStatus closeStatus,
        string description,
        bool reconnect)
    {
        CloseStatus = closeStatus;
        Description = description;
        Reconnect = reconnect;
    }

    public global::System.Net.WebSockets.WebSocketCloseStatus CloseStatus { get; }

    public string Description { get; }

    /// <summary>
    /// Settable, unlike the other properties, so an event handler can change whether a reconnect
    /// follows.
    /// </summary>
    public bool Reconnect { get; set; }
}
