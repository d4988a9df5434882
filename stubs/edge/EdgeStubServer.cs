// Stand-in for the n2n-style edge's JSON management port: the protocol as the client's JsonUdp speaks it, communities in memory.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace EdgeStub;

/// <summary>
/// Requests are one datagram "kind tag[:1:key] command args" (kind r = read, w = write, s = subscribe; w and s carry the
/// management key). Replies echo "_tag" and "_type": begin, row*, end; error; subscribe; event frames go to the subscriber.
/// </summary>
public sealed class EdgeStubServer : IDisposable
{
    public const int DefaultPort = 5644;

    private sealed record Community(string Supernode, int SnPong, int Status);

    private readonly UdpClient _udp;
    private readonly string _key;
    private readonly string _supernode;
    private readonly Dictionary<string, Community> _communities = new();
    private readonly object _gate = new();
    private (IPEndPoint Endpoint, string Tag)? _subscriber;
    private long _rxBytes, _txBytes;

    public EdgeStubServer(int port, string key, string community, string supernode = "")
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _key = key;
        _supernode = supernode;
        _communities[community] = new Community(supernode, 1, 1);
    }

    /// <summary>Takes the key, bootstrap community and supernode from an edge.conf, as the edge does.</summary>
    public static EdgeStubServer FromConf(int port, string? confPath)
    {
        var opts = new Dictionary<string, string>();
        if (confPath != null)
            foreach (var line in File.ReadAllLines(confPath))
                if (line.Split('=', 2) is [var name, var value]) opts[name.Trim()] = value.Trim();
        return new EdgeStubServer(port,
            opts.GetValueOrDefault("--management-password", "MGMT_PASSWORD_PLACEHOLDER"),
            opts.GetValueOrDefault("-c", "__brivivio.cn__"),
            opts.GetValueOrDefault("-l", ""));
    }

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public void Start() => new Thread(Serve) { IsBackground = true, Name = "edge-stub" }.Start();

    /// <summary>Pushes an event frame (a server-side connect/disconnect request) to the subscriber, if any.</summary>
    public void Publish(string type, string community)
    {
        if (_subscriber is { } sub)
            Send(sub.Endpoint, Frame(sub.Tag, "event", new JsonObject { ["type"] = type, ["community"] = community }));
    }

    private void Serve()
    {
        while (true)
        {
            IPEndPoint from = new(IPAddress.Any, 0);
            byte[] data;
            try { data = _udp.Receive(ref from); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { return; }
            Interlocked.Add(ref _rxBytes, data.Length);
            foreach (var frame in Handle(Encoding.UTF8.GetString(data), from)) Send(from, frame);
        }
    }

    private List<JsonObject> Handle(string request, IPEndPoint from)
    {
        var parts = request.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3) return [];
        var (kind, tagField, cmd) = (parts[0], parts[1].Split(':'), parts[2].Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var tag = tagField[0];
        if (kind is "w" or "s" && (tagField.Length < 3 || tagField[2] != _key)) return [Error(tag, "badauth")];

        if (kind == "s")
        {
            if (cmd[0] != "debug") return [Error(tag, "unknowntopic")];
            // The confirmation goes out before the subscriber can be handed any event, as the edge's single loop does.
            Send(from, Frame(tag, "subscribe", new JsonObject()));
            _subscriber = (from, tag);
            return [];
        }
        if (kind != "r" && kind != "w") return [Error(tag, "badtype")];

        lock (_gate)
        {
            switch (cmd[0])
            {
                case "info":
                    return Rows(tag, new JsonObject
                    {
                        ["tx_bytes"] = Interlocked.Read(ref _txBytes), ["rx_bytes"] = Interlocked.Read(ref _rxBytes),
                    });
                case "communities":
                    return Rows(tag, _communities.Select(c => new JsonObject
                    {
                        ["community"] = c.Key, ["supernode"] = c.Value.Supernode,
                        ["sn_pong"] = c.Value.SnPong, ["status"] = c.Value.Status,
                    }).ToArray());
                case "supernodes":
                    return Rows(tag, string.IsNullOrEmpty(_supernode) ? [] : [new JsonObject { ["sockaddr"] = _supernode, ["current"] = 1 }]);
                case "edges":
                    return Rows(tag);
                case "group.is_connected" when cmd.Length == 2:
                    return Rows(tag, new JsonObject
                    {
                        ["community"] = cmd[1],
                        ["connected"] = _communities.TryGetValue(cmd[1], out var c) && c.Status == 1,
                    });
                case "connect" or "disconnect" when kind != "w":
                    return [Error(tag, "writeonly")];
                case "connect" when cmd.Length == 3:
                    _communities[cmd[1]] = new Community(cmd[2], 1, 1);
                    return Rows(tag, new JsonObject { ["community"] = cmd[1], ["supernode"] = cmd[2] });
                case "disconnect" when cmd.Length == 2:
                    return _communities.Remove(cmd[1]) ? Rows(tag) : [Error(tag, "nocommunity")];
                case "info" or "communities" or "supernodes" or "edges" or "group.is_connected" or "connect" or "disconnect":
                    return [Error(tag, "badargs")];
                default:
                    return [Error(tag, "unknowncmd")];
            }
        }
    }

    private static List<JsonObject> Rows(string tag, params JsonObject[] rows) =>
        [Frame(tag, "begin", new JsonObject()), .. rows.Select(r => Frame(tag, "row", r)), Frame(tag, "end", new JsonObject())];

    private static JsonObject Error(string tag, string error) => Frame(tag, "error", new JsonObject { ["error"] = error });

    private static JsonObject Frame(string tag, string type, JsonObject body)
    {
        body["_tag"] = tag;
        body["_type"] = type;
        return body;
    }

    private void Send(IPEndPoint to, JsonObject frame)
    {
        var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());
        Interlocked.Add(ref _txBytes, bytes.Length);
        try { _udp.Send(bytes, bytes.Length, to); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }

    public void Dispose() => _udp.Dispose();
}
