/*
 * Reads the Windows IPv4 ARP table via GetIpNetTable and turns each row not marked invalid into an
 * ArpEntry. Adapter names come from an IPv4-index-to-name map built first, with the raw index as
 * fallback. The table is fetched by a size query and then a second call into an unmanaged buffer
 * that is freed on every path. Errors are logged, and the entries gathered so far are returned.
 */
using System.Runtime.InteropServices;

namespace ZalraDex.Services.Diagnostics;

/// <summary>ARP 表条目</summary>
public sealed record ArpEntry(string Ip, string Mac, string EntryType, string Interface);

/// <summary>ARP 表读取服务</summary>
public static class ArpTableService
{
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);

    [StructLayout(LayoutKind.Sequential)]
    private struct MibIpNetRow
    {
        public uint Index;
        public uint PhysAddrLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PhysAddr;
        public uint Addr;       // IP as uint (network byte order)
        public uint Type;       // 3=dynamic, 4=static, 2=invalid
    }

    public static List<ArpEntry> GetEntries()
    {
        var entries = new List<ArpEntry>();
        try
        {
            // Maps IPv4 interface index to adapter name. If enumeration fails, rows just show the
            // numeric index.
            var nicMap = new Dictionary<uint, string>();
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    var ipProps = nic.GetIPProperties();
                    var ipv4 = ipProps.GetIPv4Properties();
                    if (ipv4 is not null)
                        nicMap[(uint)ipv4.Index] = nic.Name;
                }
            }
            catch { /* ignore */ }

            int buf = 0;
            // With a null buffer, this call only reports the needed size in buf. A size of zero or
            // less means there is nothing to read.
            GetIpNetTable(IntPtr.Zero, ref buf, true);
            if (buf <= 0) return entries;

            var ptr = Marshal.AllocHGlobal(buf);
            try
            {
                var ret = GetIpNetTable(ptr, ref buf, true);
                if (ret != 0) return entries;

                // The buffer starts with a 4-byte row count, and rows follow back to back, hence
                // the offset 4 + i * rowSize.
                var numEntries = Marshal.ReadInt32(ptr);
                var rowSize = Marshal.SizeOf<MibIpNetRow>();

                for (int i = 0; i < numEntries; i++)
                {
                    var row = Marshal.PtrToStructure<MibIpNetRow>(ptr + 4 + i * rowSize);
                    if (row.Type == 2)
                        continue;

                    // Addr keeps the octets in network order, so on a little-endian machine its
                    // bytes read in sequence, e.g. C0 A8 01 0A gives 192.168.1.10.
                    var ipBytes = BitConverter.GetBytes(row.Addr);
                    var ip = $"{ipBytes[0]}.{ipBytes[1]}.{ipBytes[2]}.{ipBytes[3]}";

                    // At most 6 bytes are shown as uppercase hex pairs joined by hyphens. A zero
                    // length gives an all-zero placeholder.
                    var macLen = (int)Math.Min(row.PhysAddrLen, 6);
                    var mac = macLen > 0
                        ? string.Join("-", row.PhysAddr.Take(macLen).Select(b => b.ToString("X2")))
                        : "00-00-00-00-00-00";

                    var entryType = row.Type switch
                    {
                        3 => "dynamic",
                        4 => "static",
                        _ => "other",
                    };

                    var iface = nicMap.TryGetValue(row.Index, out var name) ? name : row.Index.ToString();
                    entries.Add(new ArpEntry(ip, mac, entryType, iface));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
        catch (Exception ex)
        {
            try
            {
                App.Services.Log.Warn($"[arp] ARP 表读取失败: {ex.Message}");
            }
            catch { /* ignore */ }
        }

        return entries;
    }

    public static Task<List<ArpEntry>> GetEntriesAsync()
        => Task.Run(GetEntries);
}
