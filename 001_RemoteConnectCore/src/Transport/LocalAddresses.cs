/*
 * Returns the distinct IPv4 addresses, as dotted strings, of interfaces that are up and are
 * neither loopback nor tunnel, or an empty list when none qualify.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RemoteConnect.Core.Transport;

/// <summary>
/// The LAN addresses this machine announces: the IPv4 addresses of every interface that is up and is neither
/// loopback nor a tunnel.
/// </summary>
public static class LocalAddresses
{
    /// <summary>
    /// IPv6 addresses are dropped, so a machine with only IPv6 addresses announces nothing.
    /// </summary>
    public static List<string> List()
        => NetworkInterface.GetAllNetworkInterfaces()
            // Loopback and tunnel interfaces are left out.
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString())
            .Distinct()
            .ToList();
}
