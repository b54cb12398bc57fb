// Stand-in for the MAUI platform API (Microsoft.Maui.Networking) off Windows: reports this machine's
// network availability changes as Internet or None.
using System.Net.NetworkInformation;

namespace Microsoft.Maui.Networking;

public enum NetworkAccess
{
    None,
    Internet,
}

public sealed class ConnectivityChangedEventArgs(NetworkAccess networkAccess) : EventArgs
{
    public NetworkAccess NetworkAccess { get; } = networkAccess;
}

public sealed class Connectivity
{
    private Connectivity()
    {
        NetworkChange.NetworkAvailabilityChanged += (_, args) =>
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(args.IsAvailable ? NetworkAccess.Internet : NetworkAccess.None));
    }

    public static Connectivity Current { get; } = new();

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
}
