/*
 * Runs "route print -4" through DiagnosticsService.RunGbkAsync and keeps only the output lines
 * that parse as IPv4 route rows. Any failure is logged, and whatever was parsed so far is
 * returned.
 */
namespace ZalraDex.Services.Diagnostics;

/// <summary>路由表条目</summary>
public sealed record RouteEntry(
    int Index,
    string Destination,
    string Netmask,
    string Gateway,
    string Interface,
    int Metric);

/// <summary>
/// 路由表读取（route print -4），使用 GBK 编码解码输出后解析数据行。
/// </summary>
public static class RouteTableService
{
    /// <summary>读取 IPv4 路由表</summary>
    public static async Task<List<RouteEntry>> GetRoutesAsync()
    {
        var list = new List<RouteEntry>();
        try
        {
            var (_, output) = await DiagnosticsService.RunGbkAsync("route", "print -4");
            foreach (var raw in output.Split('\n'))
            {
                // A null separator array splits on any whitespace and drops empty fields.
                var parts = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 5) continue;
                // A row is kept only when its first field is an IP address and its fifth is an
                // integer metric. Header and text lines are skipped this way.
                if (!int.TryParse(parts[4], out var metric) || !System.Net.IPAddress.TryParse(parts[0], out _)) continue;

                // Index is 1-based and counts only accepted rows.
                list.Add(new RouteEntry(list.Count + 1, parts[0], parts[1], parts[2], parts[3], metric));
            }
        }
        catch (Exception ex)
        {
            // The logging call is guarded so that a logging failure cannot escape this method.
            try { App.Services.Log.Warn("[route] 路由表读取失败: " + ex.Message); } catch { }
        }
        return list;
    }
}
