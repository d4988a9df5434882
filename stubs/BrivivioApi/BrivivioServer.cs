// Stand-in for the Brivivio backend: the api/brivivio/ endpoints the client calls, answered with {code,msg,data} from BrivivioState.
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using static BrivivioApi.BrivivioState;

namespace BrivivioApi;

public static class BrivivioServer
{
    /// <summary>Hosts the stand-in in-process on a free loopback port.</summary>
    public static async Task<WebApplication> StartAsync(BrivivioState state)
    {
        var app = Build(["--urls", "http://127.0.0.1:0"], state);
        await app.StartAsync();
        return app;
    }

    public static ICollection<string> Addresses(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;

    public static WebApplication Build(string[] args, BrivivioState s)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var api = app.MapGroup("api/brivivio");
        var authed = api.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            var key = ctx.HttpContext.Request.Headers["api_key"].ToString();
            string? user;
            lock (s.Lock) user = s.Keys.GetValueOrDefault(key);
            if (user is null) return Results.Json(new { code = 401, msg = "未登录或登录已失效" }, statusCode: 401);
            ctx.HttpContext.Items["user"] = user;
            return await next(ctx);
        });

        // ── sign-in ──
        api.MapPost("login", async (HttpContext c) =>
        {
            var b = await Body(c);
            lock (s.Lock)
            {
                if (!s.Users.TryGetValue(Str(b, "username"), out var u) || u.Password != Str(b, "password"))
                    return Fail(401, "用户名或密码错误");
                var key = Guid.NewGuid().ToString("N");
                s.Keys[key] = u.Name;
                return Ok(LoginJson(s, u, key, Str(b, "machineId")));
            }
        });
        api.MapPost("login-apikey", async (HttpContext c) =>
        {
            var key = Str(await Body(c), "apiKey");
            lock (s.Lock)
                return s.Keys.TryGetValue(key, out var name) ? Ok(LoginJson(s, s.Users[name], key, "")) : Fail(401, "apiKey 无效");
        });
        api.MapGet("third-party-login/wechat", () => Ok(new { state = "WAITING" }));
        api.MapDelete("wechat-login/delete-login-info", () => Ok(null));
        api.MapGet("api-state", () => Ok(new Dictionary<string, string> { ["api"] = "ok", ["database"] = "ok" }));

        // ── versions (public) ──
        api.MapGet("version-manage", () =>
        {
            lock (s.Lock)
                return Ok(s.AppVersions.Concat(s.EdgeVersions).Select(r => new { version = r.Version, os = r.Os, arch = r.Arch, notes = r.Notes }).ToList());
        });
        api.MapGet("version-manage/check-version", (HttpContext c, string current_version) =>
        {
            Release? latest;
            lock (s.Lock) latest = Newest(s.AppVersions.Where(r => r.Os == "windows"));
            if (latest is null || Compare(latest.Version, current_version) <= 0) return Results.NoContent();
            return Results.Json(new
            {
                version = latest.Version, notes = latest.Notes, pub_date = DateTime.UtcNow.ToString("O"), force_update = false,
                platforms = new Dictionary<string, object> { ["windows-x86_64"] = new { url = FileUrl(c, latest) } },
            });
        });
        api.MapGet("version-manage/edge-versions", (HttpContext c) =>
        {
            lock (s.Lock)
                return Ok(s.EdgeVersions.Select(r => new { version = r.Version, os = r.Os, arch = r.Arch, url = FileUrl(c, r), md5 = r.Md5, size = r.File.Length }).ToList());
        });
        app.MapGet("files/{name}", (string name) =>
        {
            lock (s.Lock)
                return s.AppVersions.Concat(s.EdgeVersions).FirstOrDefault(r => r.FileName == name) is { } r
                    ? Results.Bytes(r.File, "application/octet-stream") : Results.NotFound();
        });

        // ── account, groups, nodes ──
        authed.MapGet("user/register-status", (HttpContext c) =>
        {
            lock (s.Lock) return Ok(new { statusId = 340, name = "BRIVIVIO_ADDED", id = s.Users[Me(c)].Id, operationLogs = new[] { new { title = "钱包已创建" } } });
        });
        authed.MapGet("wallet", (HttpContext c) =>
        {
            lock (s.Lock)
            {
                var u = s.Users[Me(c)];
                return Ok(new { walletValue = u.Wallet, walletName = u.Name, walletId = u.Id });
            }
        });
        authed.MapGet("node/client", (HttpContext c, string? userName) =>
        {
            lock (s.Lock)
            {
                var owner = string.IsNullOrEmpty(userName) ? Me(c) : userName;
                return Ok(s.Nodes.Values.Where(n => n.Owner == owner).Select(n => NodeJson(s, n, null)).ToList());
            }
        });
        authed.MapPut("node/client/{id:long}/attr", async (HttpContext c, long id) =>
        {
            var b = await Body(c);
            lock (s.Lock)
            {
                if (!s.Nodes.TryGetValue(id, out var n)) return Fail(404, "节点不存在");
                if (n.Owner != Me(c)) return Fail(403, "无权限");
                if (Str(b, "attrName") != "ipAddress") n.Attrs[Str(b, "attrName")] = Str(b, "attrValue");
                else n.Ip = Str(b, "attrValue") == "auto" ? s.FreeIp() : Str(b, "attrValue");
                return Ok(NodeJson(s, n, null));
            }
        });
        authed.MapPost("node/heartbeat", async (HttpContext c) =>
        {
            var b = await Body(c);
            lock (s.Lock)
            {
                if (s.FindNode(Str(b, "nodeId"), Me(c)) is not { } n || n.Owner != Me(c)) return Fail(404, "节点不存在");
                if (b.TryGetProperty("memo", out _)) n.Memo = Str(b, "memo");
                if (b.TryGetProperty("groupIds", out _))
                    foreach (var g in s.Groups.Values.Where(g => g.Nodes.Contains(n.Id)))
                        if (List(b, "groupIds").Contains(g.GroupId)) g.Linked.Add(n.Id); else g.Linked.Remove(n.Id);
                return Ok(Billing(n));
            }
        });
        authed.MapGet("group", (HttpContext c) =>
        {
            lock (s.Lock) return Ok(s.Groups.Values.Where(g => g.Members.ContainsKey(Me(c))).Select(g => GroupJson(s, g)).ToList());
        });
        authed.MapGet("group/filter", (HttpContext c, string groupId) =>
        {
            lock (s.Lock)
                return s.Groups.Values.FirstOrDefault(g => g.GroupId == groupId && g.Members.ContainsKey(Me(c))) is { } g
                    ? Ok(GroupJson(s, g)) : Fail(404, "组不存在");
        });
        authed.MapGet("group/{id:long}", (HttpContext c, long id) => WithGroup(s, c, id, false, g => Ok(GroupJson(s, g))));
        authed.MapPost("group", async (HttpContext c) =>
        {
            var b = await Body(c);
            if (Str(b, "groupName").Trim().Length == 0) return Fail(400, "组名不能为空");
            lock (s.Lock) return Ok(GroupJson(s, s.CreateGroup(Me(c), Str(b, "groupName").Trim(), Str(b, "description"), Str(b, "featureobjTypeId"))));
        });
        authed.MapPut("group/{id:long}", async (HttpContext c, long id) =>
        {
            var b = await Body(c);
            return WithGroup(s, c, id, true, g =>
            {
                if (Str(b, "groupName").Trim() is { Length: > 0 } name) g.Name = name;
                if (b.TryGetProperty("description", out _)) g.Description = Str(b, "description");
                return Ok(GroupJson(s, g));
            });
        });
        authed.MapDelete("group/{id:long}", (HttpContext c, long id) => WithGroup(s, c, id, true, g =>
            g.Members[Me(c)] != "OWNER" ? Fail(403, "只有创建者可以删除组") : Ok(s.Groups.Remove(g.Id))));
        authed.MapPost("group/{id:long}/set-icon", async (HttpContext c, long id) =>
        {
            var b = await Body(c);
            return WithGroup(s, c, id, true, g => { g.Icon = Str(b, "icon"); return Ok(GroupJson(s, g)); });
        });
        authed.MapPost("group/{id:long}/invite", async (HttpContext c, long id) =>
        {
            var names = List(await Body(c), "userNames");
            return WithGroup(s, c, id, true, g =>
            {
                if (names.FirstOrDefault(n => !s.Users.ContainsKey(n)) is { } missing) return Fail(404, "用户不存在: " + missing);
                foreach (var n in names) g.Members.TryAdd(n, "USER");
                return Ok(Members(s, g));
            });
        });
        authed.MapPost("group/{id:long}/remove", async (HttpContext c, long id) =>
        {
            var names = List(await Body(c), "userNames");
            return WithGroup(s, c, id, false, g =>
            {
                if (names.Any(n => n != Me(c)) && !IsAdmin(g, Me(c))) return Fail(403, "无权限");
                if (names.Any(n => g.Members.GetValueOrDefault(n) == "OWNER")) return Fail(400, "创建者不能退出组");
                foreach (var n in names)
                {
                    g.Members.Remove(n);
                    g.Nodes.RemoveAll(x => s.Nodes[x].Owner == n);
                }
                return Ok(Members(s, g));
            });
        });
        authed.MapPost("group/{id:long}/join", async (HttpContext c, long id) =>
        {
            var keys = List(await Body(c), "nodeIds");
            return WithGroup(s, c, id, false, g =>
            {
                var nodes = keys.Select(k => s.FindNode(k, Me(c))).ToList();
                if (nodes.Any(n => n is null || !g.Members.ContainsKey(n.Owner))) return Fail(404, "节点不存在或不属于组成员");
                foreach (var n in nodes)
                    if (!g.Nodes.Contains(n!.Id)) { g.Nodes.Add(n.Id); g.Linked.Remove(n.Id); }
                return Ok(g.Nodes.Select(n => NodeJson(s, s.Nodes[n], g)).ToList());
            });
        });
        authed.MapPost("group/{id:long}/quit", async (HttpContext c, long id) =>
        {
            var keys = List(await Body(c), "nodeIds");
            return WithGroup(s, c, id, false, g =>
            {
                var nodes = keys.Select(k => s.FindNode(k, Me(c))).Where(n => n != null && g.Nodes.Contains(n.Id)).ToList();
                if (nodes.Any(n => n!.Owner != Me(c)) && !IsAdmin(g, Me(c))) return Fail(403, "无权限");
                foreach (var n in nodes) g.Nodes.Remove(n!.Id);
                return Ok(g.Nodes.Select(n => NodeJson(s, s.Nodes[n], g)).ToList());
            });
        });
        authed.MapPost("group/{id:long}/admin/{userId}", (HttpContext c, long id, string userId) => SetRole(s, c, id, userId, "ADMIN"));
        authed.MapDelete("group/{id:long}/admin/{userId}", (HttpContext c, long id, string userId) => SetRole(s, c, id, userId, "USER"));
        authed.MapPost("group/{id:long}/connect", async (HttpContext c, long id) =>
        {
            var b = await Body(c);
            return WithGroup(s, c, id, false, g =>
            {
                if (s.FindNode(Str(b, "featureobjId"), Me(c)) is not { } n || !g.Nodes.Contains(n.Id)) return Fail(404, "节点不在组内");
                if (Str(b, "command") == "disconnect") g.Linked.Remove(n.Id); else g.Linked.Add(n.Id);
                return Ok(NodeJson(s, n, g));
            });
        });

        // ── billing: orders stay unpaid unless a test calls BrivivioState.MarkPaid ──
        authed.MapPost("alipay/recharge", async (HttpContext c) => { return NewOrder(s, c, "alipay", await Body(c)); });
        authed.MapPost("wechat-pay/recharge", async (HttpContext c) => { return NewOrder(s, c, "wechat", await Body(c)); });
        authed.MapGet("alipay/order/{no}", (HttpContext c, string no) => WithOrder(s, c, no, o =>
            Ok(new { orderNo = o.No, paid = o.Paid, status = o.Paid ? "TRADE_SUCCESS" : "WAIT_BUYER_PAY", amount = o.Amount })));
        authed.MapGet("wechat-pay/order/{no}", (HttpContext c, string no) => WithOrder(s, c, no, o =>
            Ok(new { success = true, orderNo = o.No, paid = o.Paid, status = o.Paid ? "SUCCESS" : "NOTPAY", amount = o.Amount })));
        app.MapGet("pay/{no}", (string no) => Results.Text($"Brivivio stand-in: order {no} is not paid here; no payment service is reachable."));
        authed.MapGet("redeem-code/page", (HttpContext c, int? pageNum, int? pageSize) =>
        {
            lock (s.Lock)
            {
                var mine = s.Codes.Values.Where(k => k.Owner == Me(c)).OrderBy(k => k.Id).ToList();
                int num = Math.Max(1, pageNum ?? 1), size = Math.Max(1, pageSize ?? 100);
                return Ok(new { total = mine.Count, pageNum = num, pageSize = size, records = mine.Skip((num - 1) * size).Take(size).Select(CodeJson).ToList() });
            }
        });
        authed.MapGet("redeem-code/{code}", (string code) =>
        {
            lock (s.Lock) return Ok(s.Codes.TryGetValue(code, out var k) ? CodeJson(k) : null);
        });
        authed.MapPost("redeem-code/redeem", async (HttpContext c) =>
        {
            var b = await Body(c);
            lock (s.Lock)
            {
                if (!s.Codes.TryGetValue(Str(b, "code"), out var k)) return Fail(404, "兑换码不存在");
                if (k.RedeemedBy != null) return Fail(400, "兑换码已使用");
                if (s.FindNode(Str(b, "clientId"), Me(c)) is not { } n) return Fail(404, "设备不存在");
                n.ExpireTime = Math.Max(Now, n.ExpireTime) + k.Days * 86_400L;
                k.RedeemedBy = Me(c);
                return Ok(Billing(n));
            }
        });
        return app;
    }

    static IResult Ok(object? data) => Results.Json(new { code = 200, msg = "success", data });
    static IResult Fail(int code, string msg) => Results.Json(new { code, msg, data = (object?)null });
    static string Me(HttpContext c) => (string)c.Items["user"]!;
    static bool IsAdmin(Group g, string user) => g.Members.GetValueOrDefault(user) is "OWNER" or "ADMIN";

    static async Task<JsonElement> Body(HttpContext c)
    {
        try { return (await JsonDocument.ParseAsync(c.Request.Body)).RootElement; }
        catch (JsonException) { return default; }
    }

    static string Str(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind is JsonValueKind.Number ? v.GetRawText() : ""
            : "";

    static List<string> List(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.GetRawText()).ToList()
            : [];

    static IResult WithGroup(BrivivioState s, HttpContext c, long id, bool admin, Func<Group, IResult> then)
    {
        lock (s.Lock)
        {
            if (!s.Groups.TryGetValue(id, out var g) || !g.Members.ContainsKey(Me(c))) return Fail(404, "组不存在");
            return admin && !IsAdmin(g, Me(c)) ? Fail(403, "无权限") : then(g);
        }
    }

    static IResult SetRole(BrivivioState s, HttpContext c, long id, string userId, string role) => WithGroup(s, c, id, true, g =>
    {
        var name = s.Users.Values.FirstOrDefault(u => u.Id.ToString() == userId)?.Name;
        if (name is null || !g.Members.ContainsKey(name)) return Fail(404, "成员不存在");
        if (g.Members[name] == "OWNER") return Fail(400, "不能修改创建者");
        g.Members[name] = role;
        return Ok(Members(s, g));
    });

    static IResult NewOrder(BrivivioState s, HttpContext c, string channel, JsonElement b)
    {
        if (!double.TryParse(Str(b, "amount"), System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            return Fail(400, "金额无效");
        lock (s.Lock)
        {
            var o = new Order { No = channel.ToUpperInvariant()[..3] + s.NextId(), Channel = channel, Owner = Me(c), Amount = amount };
            s.Orders[o.No] = o;
            var page = $"{c.Request.Scheme}://{c.Request.Host}/pay/{o.No}";
            return channel == "wechat"
                ? Ok(new { success = true, orderNo = o.No, codeUrl = "weixin://wxpay/bizpayurl?pr=" + o.No, payUrl = "weixin://wxpay/bizpayurl?pr=" + o.No, amount })
                : Ok(new { orderNo = o.No, payUrl = page, amount, status = "WAIT_BUYER_PAY" });
        }
    }

    static IResult WithOrder(BrivivioState s, HttpContext c, string no, Func<Order, IResult> then)
    {
        lock (s.Lock)
            return s.Orders.TryGetValue(no, out var o) && o.Owner == Me(c) ? then(o) : Fail(404, "订单不存在");
    }

    static object LoginJson(BrivivioState s, User u, string key, string machineId)
    {
        var node = machineId.Length > 0 ? s.EnsureNode(u.Name, machineId) : null;
        return new Dictionary<string, object?>
        {
            ["userName"] = u.Name, ["username"] = u.Name, ["apiKey"] = key, ["machineID"] = machineId,
            ["walletAddress"] = "0x" + u.Id.ToString("x40"), ["walletValue"] = u.Wallet, ["ip"] = node?.Ip ?? "--",
            ["currentNode"] = node is null ? null : NodeJson(s, node, null), ["isAddingNode"] = false,
            ["institutions"] = new[] { new { partyGroupId = 1, partyGroupName = "Brivivio", roles = new[] { new { roleTypeId = 1, roleTypeName = "user" } } } },
        };
    }

    static object Billing(Node n) => new { billingStatus = n.ExpireTime <= Now ? "EXPIRED" : "ACTIVE", expireTime = n.ExpireTime, serverTime = Now };

    static Dictionary<string, object?> NodeJson(BrivivioState s, Node n, Group? g)
    {
        var j = new Dictionary<string, object?>
        {
            ["id"] = n.Id, ["featureobjId"] = n.Id, ["MAC"] = n.Mac, ["ipAddress"] = n.Ip, ["nodeName"] = n.Name,
            ["featureobjName"] = n.Name, ["memo"] = n.Memo, ["role"] = "client", ["nodeRole"] = "client", ["os"] = "windows",
            ["userName"] = n.Owner, ["createdBy"] = n.Owner, ["connetStatus"] = "online",
            ["billingStatus"] = n.ExpireTime <= Now ? "EXPIRED" : "ACTIVE", ["expireTime"] = n.ExpireTime, ["serverTime"] = Now, ["now"] = Now,
            ["linkGroup"] = string.Join(",", s.Groups.Values.Where(x => x.Nodes.Contains(n.Id) && x.Linked.Contains(n.Id)).Select(x => x.GroupId)),
        };
        if (g != null) j["isConnect"] = g.Linked.Contains(n.Id);
        foreach (var (k, v) in n.Attrs) j[k] = v;
        return j;
    }

    static List<object> Members(BrivivioState s, Group g) =>
        g.Members.Select(m => (object)new { userId = s.Users[m.Key].Id, userName = m.Key, userDesc = m.Key, role = m.Value }).ToList();

    static Dictionary<string, object?> GroupJson(BrivivioState s, Group g) => new()
    {
        ["id"] = g.Id, ["groupId"] = g.GroupId, ["groupHash"] = g.GroupId, ["groupName"] = g.Name, ["name"] = g.Name,
        ["icon"] = g.Icon, ["description"] = g.Description, ["featureobjTypeId"] = g.TypeId, ["createdBy"] = g.CreatedBy,
        ["statusId"] = 340, ["statusName"] = "BRIVIVIO_ADDED", ["createdAt"] = g.CreatedAt,
        ["nodeClientTotal"] = g.Nodes.Count, ["nodeClientOnline"] = g.Nodes.Count(g.Linked.Contains),
        ["users"] = Members(s, g), ["nodes"] = g.Nodes.Select(n => NodeJson(s, s.Nodes[n], g)).ToList(),
    };

    static object CodeJson(Code k) => new
    {
        id = k.Id, code = k.Value, days = k.Days, orderNo = k.OrderNo, redeemedBy = k.RedeemedBy ?? "",
        status = k.RedeemedBy is null ? 0 : 1, statusDesc = k.RedeemedBy is null ? "未使用" : "已使用",
    };

    static string FileUrl(HttpContext c, Release r) => $"{c.Request.Scheme}://{c.Request.Host}/files/{r.FileName}";

    static Release? Newest(IEnumerable<Release> list) =>
        list.Aggregate((Release?)null, (best, r) => best is null || Compare(r.Version, best.Version) > 0 ? r : best);

    /// <summary>Numeric dotted comparison ("1.10" &gt; "1.9"); a leading "v" is ignored.</summary>
    public static int Compare(string a, string b)
    {
        var x = a.TrimStart('v', 'V').Split('.');
        var y = b.TrimStart('v', 'V').Split('.');
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            long.TryParse(i < x.Length ? x[i] : "0", out var p);
            long.TryParse(i < y.Length ? y[i] : "0", out var q);
            if (p != q) return p.CompareTo(q);
        }
        return 0;
    }
}
