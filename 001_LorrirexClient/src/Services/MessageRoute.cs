namespace Lorrirex.Client.Services;

/// <summary>
/// How a received message reached this device: WAN, LAN, peer-to-peer, mesh,
/// or store-and-forward relay.
/// </summary>
public enum MessageRoute
{
    /// <summary>
    /// Unknown comes first, so it is the default value; a message whose Route is never set shows as
    /// unknown.
    /// </summary>
    Unknown,
    Wan,
    Lan,
    PeerToPeer,
    Mesh,
    StoreAndForward
}

public static class MessageRouteExtensions
{
    /// <summary>Badge label for the chat UI.</summary>
    public static string Label(this MessageRoute route) => route switch
    {
        MessageRoute.Wan => "WAN",
        MessageRoute.Lan => "LAN",
        MessageRoute.PeerToPeer => "P2P",
        MessageRoute.Mesh => "BLE mesh",
        MessageRoute.StoreAndForward => "relay",
        _ => "unknown"
    };

    /// <summary>Tooltip / detail description.</summary>
    public static string Description(this MessageRoute route) => route switch
    {
        MessageRoute.Wan => "Delivered over the internet (WAN)",
        MessageRoute.Lan => "Delivered over the local network (LAN)",
        MessageRoute.PeerToPeer => "Delivered peer-to-peer",
        MessageRoute.Mesh => "Delivered over Bluetooth mesh",
        MessageRoute.StoreAndForward => "Delivered via store-and-forward relay",
        _ => "Delivery route unknown"
    };
}
