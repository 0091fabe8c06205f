/*
 * Returns the distinct IPv4 addresses, as dotted strings, of interfaces that are up and are
 * neither loopback nor tunnel, or an empty list when none qualify.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RemoteConnect.Core.Transport;

/// <summary>
/// 本机宣告的局域网地址：所有已启用、非回环、非隧道接口上的 IPv4 地址。
/// </summary>
public static class LocalAddresses
{
    /// <summary>
    /// IPv6 addresses are dropped, so a machine with only IPv6 addresses announces nothing.
    /// </summary>
    public static List<string> List()
        => NetworkInterface.GetAllNetworkInterfaces()
            // 排除回环与隧道接口。
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString())
            .Distinct()
            .ToList();
}
