/*
 * Sends group commands to the edge's management port, opening a new JsonUdp channel for each call
 * and closing it afterwards. Writes return a bool and log failures, the connected query returns
 * the error text, and the community lookup lets any error reach the caller.
 */
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace ZalraDex.Services.Edge;

/// <summary>Group (community) commands over the edge's JSON management channel.</summary>
public static class GroupRpc
{
    /// <summary>The edge's management port: edge.conf sets none, so the edge's default.</summary>
    internal static int Port { get; set; } = JsonUdp.EdgeMgmtPort;

    /// <summary>
    /// True only means the line was written without a ValueError or socket error. It does not mean
    /// the edge has joined the group.
    /// </summary>
    public static bool ConnectCommunity(string dnetId, string ovcAddr) => TryWrite($"connect {dnetId} {ovcAddr}");

    public static bool DisconnectCommunity(string dnetId) => TryWrite($"disconnect {dnetId}");

    /// <summary>Err is set when the edge could not be asked.</summary>
    public static (bool Connected, string? Err) GroupIsConnected(string dnetId)
    {
        try
        {
            using var udp = new JsonUdp(Port);
            var row = udp.Read("group.is_connected " + dnetId).FirstOrDefault();
            // A missing row and a missing or false connected field both give false with no error.
            return (row?["connected"]?.GetValue<bool>() == true, null);
        }
        catch (Exception ex) when (ex is ValueError or SocketException or InvalidOperationException)
        {
            return (false, ex.Message);
        }
    }

    public static JsonObject? FindCommunityRow(string community)
    {
        using var udp = new JsonUdp(Port);
        return udp.Read("communities").OfType<JsonObject>()
            .FirstOrDefault(r => r["community"]?.GetValue<string>() == community);
    }

    private static bool TryWrite(string cmdline)
    {
        try
        {
            using var udp = new JsonUdp(Port);
            udp.Write(cmdline);
            return true;
        }
        catch (Exception ex) when (ex is ValueError or SocketException)
        {
            Log.Warn($"[n2n rpc] {cmdline} 失败: {ex.Message}");
            return false;
        }
    }
}
