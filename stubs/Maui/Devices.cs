// Stand-in for the MAUI platform API (Microsoft.Maui.Devices) off Windows: the device is this machine.
namespace Microsoft.Maui.Devices;

public sealed class DeviceInfo
{
    public static DeviceInfo Current { get; } = new();

    public string Name => Environment.MachineName;
}
