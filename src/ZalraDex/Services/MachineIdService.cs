using System.Net.NetworkInformation;

namespace ZalraDex.Services;

/// <summary>
/// This PC's id as the server knows it: the MAC address of its first physical adapter, wired before wireless, up or not,
/// so that it stays the same when the active adapter changes or a virtual one (the edge's own TAP, a VPN) comes up.
/// </summary>
public sealed class MachineIdService
{
    private static readonly string[] VirtualMarks = ["virtual", "tap", "vpn", "tunnel", Edge.N2nConfig.InterfaceName];

    public string GetMachineId()
    {
        var nic = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet
                            or NetworkInterfaceType.Wireless80211
                        && n.GetPhysicalAddress().GetAddressBytes().Length == 6
                        && !VirtualMarks.Any(m => (n.Name + " " + n.Description).Contains(m, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            .ThenBy(n => n.GetPhysicalAddress().ToString(), StringComparer.Ordinal)
            .FirstOrDefault() ?? throw new InvalidOperationException("no physical network adapter with a MAC address");
        return string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
    }
}
