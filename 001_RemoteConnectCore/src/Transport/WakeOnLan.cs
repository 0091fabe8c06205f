/*
 * Builds a wake-on-LAN magic packet for each of up to eight MAC strings and sends it three times
 * to the limited broadcast address and to the directed broadcast address of every up, non-loopback
 * IPv4 interface, on ports 9 and 7. Send returns how many datagrams were sent without a socket
 * error. MacAddresses gives this machine's own physical Ethernet and Wi-Fi MACs as colon-separated
 * uppercase hex, filtered to leave out virtual adapters.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RemoteConnect.Core.Transport;

/// <summary>
/// Wakes a computer with a magic packet.
///
/// Sent to the limited broadcast address and to the directed broadcast address of each active IPv4 interface's
/// subnet, since a machine with several adapters has to broadcast on each. Ports 9 and 7 are both common, so both
/// are tried. The target may not have wake-on-LAN enabled and the network may not pass broadcasts, so nothing here is
/// certain: it is the fallback when a computer can't be reached, not the main path.
/// </summary>
public static class WakeOnLan
{
    public static int Send(IEnumerable<string> macAddresses)
    {
        // The limited broadcast address is always included, even when no interface adds a subnet
        // address.
        var targets = new List<IPAddress> { IPAddress.Broadcast };
        foreach (var net in NetworkInterface.GetAllNetworkInterfaces()
                     .Where(n => n.OperationalStatus == OperationalStatus.Up
                              && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                     .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                     .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && a.IPv4Mask is { }))
        {
            var bytes = net.Address.GetAddressBytes();
            var mask = net.IPv4Mask!.GetAddressBytes();
            targets.Add(new IPAddress(bytes.Select((b, i) => (byte)(b | ~mask[i])).ToArray()));
        }

        int sent = 0;
        using var udp = new UdpClient { EnableBroadcast = true };
        // Example: with two distinct targets, each MAC costs 3 rounds × 2 addresses × 2 ports = 12
        // sends.
        foreach (var mac in macAddresses.Take(8))
        {
            var data = Parse(mac);
            if (data == null) continue;

            // The packet is 6 bytes of 0xFF followed by the 6-byte MAC repeated 16 times, 102
            // bytes in all.
            var packet = new byte[6 + 16 * 6];
            for (int i = 0; i < 6; i++) packet[i] = 0xFF;
            for (int i = 0; i < 16; i++) data.CopyTo(packet, 6 + i * 6);

            // UDP has no receipt, so each packet is repeated, on both common ports.
            for (int n = 0; n < 3; n++)
                foreach (var addr in targets.Distinct())
                    foreach (var port in new[] { 9, 7 })
                    {
                        // A send that throws is not counted, and the remaining addresses and ports
                        // are still tried.
                        try { udp.Send(packet, packet.Length, new IPEndPoint(addr, port)); sent++; }
                        catch (SocketException) { }
                    }
        }
        // Counts datagrams handed to the socket, not packets known to have arrived.
        return sent;
    }

    private static byte[]? Parse(string mac)
    {
        // Every non-hex character is dropped, so "AA:BB:CC:DD:EE:FF" and "aabbccddeeff" give the
        // same bytes; anything other than exactly 12 hex digits yields null.
        var hex = new string(mac.Where(Uri.IsHexDigit).ToArray());
        if (hex.Length != 12) return null;
        return Convert.FromHexString(hex);
    }

    /// <summary>
    /// The MACs of this machine's adapters that can wake it: the <b>physical</b> addresses of <b>wired and wireless</b>
    /// adapters.
    ///
    /// Virtual adapters are the main noise: Hyper-V, VMware, other virtualisation software, VPNs and Bluetooth all
    /// create interfaces with a MAC, but a magic packet sent to one goes nowhere.
    /// </summary>
    public static List<string> MacAddresses()
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                         or NetworkInterfaceType.FastEthernetT
                         or NetworkInterfaceType.Wireless80211
                         or NetworkInterfaceType.GigabitEthernet)
            .Where(n => !Virtual(n.Description) && !Virtual(n.Name))
            .Select(n => n.GetPhysicalAddress().GetAddressBytes())
            .Where(b => b.Length == 6 && b.Any(x => x != 0) && (b[0] & 0x02) == 0)   // no all-zero or locally administered MACs
            .Select(b => string.Join(":", b.Select(x => x.ToString("X2"))))
            .Distinct()
            .Take(8)
            .ToList();

    /// <summary>
    /// A case-insensitive substring match on the adapter's description or name, e.g. "vEthernet
    /// (Default Switch)" matches "vethernet".
    /// </summary>
    private static bool Virtual(string name)
        => new[] { "virtual", "hyper-v", "vpn", "tap-", "wan miniport", "bluetooth", "vmware", "vethernet", "loopback", "pseudo" }
               .Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));
}
