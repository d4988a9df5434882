using System.Net.NetworkInformation;

namespace ZalraDex.Services;

/// <summary>This PC's id as the server knows it: the MAC address of its first active physical adapter.</summary>
public sealed class MachineIdService
{
    public string GetMachineId()
    {
        var nic = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                        && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
            .OrderByDescending(n => n.OperationalStatus == OperationalStatus.Up)
            .FirstOrDefault() ?? throw new InvalidOperationException("no network adapter with a MAC address");
        return string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
    }
}
