// Stand-in for the Brivivio backend: the in-memory state it keeps (users, keys, groups, nodes, wallet, orders, codes, versions).
using System.Security.Cryptography;

namespace BrivivioApi;

public sealed class BrivivioState
{
    public sealed class User
    {
        public long Id;
        public string Name = "";
        public string Password = "";
        public double Wallet;
    }

    public sealed class Node
    {
        public long Id;
        public string Owner = "";
        public string Mac = "";
        public string Ip = "";
        public string Name = "";
        public string Memo = "";
        public long ExpireTime;
        public readonly Dictionary<string, string> Attrs = new();
    }

    public sealed class Group
    {
        public long Id;
        public string GroupId = "";
        public string Name = "";
        public string Description = "";
        public string Icon = "";
        public string TypeId = "";
        public string CreatedBy = "";
        public long CreatedAt;
        public readonly Dictionary<string, string> Members = new(); // userName -> OWNER / ADMIN / USER
        public readonly List<long> Nodes = new();
        public readonly HashSet<long> Linked = new(); // nodes whose client reports the group connected
    }

    public sealed class Order
    {
        public string No = "";
        public string Channel = "";
        public string Owner = "";
        public double Amount;
        public bool Paid;
    }

    public sealed class Code
    {
        public long Id;
        public string Value = "";
        public string Owner = "";
        public string OrderNo = "";
        public int Days;
        public string? RedeemedBy;
    }

    public sealed record Release(string Version, string Os, string Arch, string Notes, byte[] File)
    {
        public string FileName => $"{Os}-{Arch}-{Version}.bin";
        public string Md5 => Convert.ToHexString(MD5.HashData(File)).ToLowerInvariant();
    }

    /// <summary>¥5 buys one 30-day redeem code (the client prices a unit at ¥5).</summary>
    public const double UnitPrice = 5;
    public const int DaysPerUnit = 30;

    public readonly object Lock = new();
    public readonly Dictionary<string, User> Users = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> Keys = new(StringComparer.Ordinal);
    public readonly Dictionary<long, Group> Groups = new();
    public readonly Dictionary<long, Node> Nodes = new();
    public readonly Dictionary<string, Order> Orders = new(StringComparer.Ordinal);
    public readonly Dictionary<string, Code> Codes = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<Release> AppVersions = new();
    public readonly List<Release> EdgeVersions = new();
    long _next = 1000;

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public long NextId() => Interlocked.Increment(ref _next);

    /// <summary>Adds an account with its default group "&lt;name&gt;_group".</summary>
    public void AddUser(string name, string password)
    {
        lock (Lock)
        {
            if (Users.TryGetValue(name, out var known))
            {
                known.Password = password;
                return;
            }
            Users[name] = new User { Id = NextId(), Name = name, Password = password };
            CreateGroup(name, name + "_group", "", "");
        }
    }

    public Group CreateGroup(string owner, string name, string description, string typeId)
    {
        var g = new Group
        {
            Id = NextId(), Name = name, Description = description, TypeId = typeId, CreatedBy = owner,
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        g.GroupId = Convert.ToHexString(SHA256.HashData(BitConverter.GetBytes(g.Id)))[..16].ToLowerInvariant();
        g.Members[owner] = "OWNER";
        Groups[g.Id] = g;
        return g;
    }

    /// <summary>The device a user signs in from; new devices start with billing already expired.</summary>
    public Node EnsureNode(string owner, string mac)
    {
        var node = Nodes.Values.FirstOrDefault(n => n.Owner == owner && string.Equals(n.Mac, mac, StringComparison.OrdinalIgnoreCase));
        if (node != null) return node;
        var id = NextId();
        node = new Node
        {
            Id = id, Owner = owner, Mac = mac, Name = owner + "-" + id,
            Ip = FreeIp(), ExpireTime = Now - 86_400,
        };
        Nodes[id] = node;
        Groups.Values.FirstOrDefault(g => g.CreatedBy == owner && g.Name == owner + "_group")?.Nodes.Add(id);
        return node;
    }

    /// <summary>The first address of the stand-in's range 10.147.0.0/16 that no node holds.</summary>
    public string FreeIp() =>
        Enumerable.Range(0, 250 * 250).Select(i => $"10.147.{i / 250}.{i % 250 + 2}").First(ip => Nodes.Values.All(n => n.Ip != ip));

    /// <summary>A node by id, MAC or name, as the client's nodeIds/clientId fields carry it; the caller's own first.</summary>
    public Node? FindNode(string key, string owner) =>
        Nodes.Values.Where(n => n.Id.ToString() == key || n.Name == key
            || (n.Mac.Length > 0 && string.Equals(n.Mac, key, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(n => n.Owner != owner).FirstOrDefault();

    /// <summary>A test's own call: the order is paid and its redeem codes are issued.</summary>
    public void MarkPaid(string orderNo)
    {
        lock (Lock)
        {
            var order = Orders[orderNo];
            if (order.Paid) return;
            order.Paid = true;
            for (var i = 0; i < Math.Max(1, (int)(order.Amount / UnitPrice)); i++)
            {
                var code = new Code
                {
                    Id = NextId(), Owner = order.Owner, OrderNo = orderNo, Days = DaysPerUnit,
                    Value = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)),
                };
                Codes[code.Value] = code;
            }
        }
    }

    public void AddAppVersion(string version, string notes, byte[] file)
    {
        lock (Lock) AppVersions.Add(new Release(version, "windows", "x86_64", notes, file));
    }

    public void AddEdgeVersion(string version, string os, string arch, byte[] file)
    {
        lock (Lock) EdgeVersions.Add(new Release(version, os, arch, "", file));
    }
}
