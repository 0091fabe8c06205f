/*
 * Describes a nearby computer; IsWindows requires Platform to equal "windows" exactly, with case.
 */
namespace RemoteConnect.Windows.Viewer;

internal sealed record NearbyComputer(string DeviceId, string Name, string Platform, string Address, int Port)
{
    public bool IsWindows => Platform == "windows";
}
