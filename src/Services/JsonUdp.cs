/*
 * Talks to the edge management port over loopback UDP, with JSON replies. Each request gets a
 * fresh tag from a shared counter. Call sends the text command, and Rx reads datagrams, dropping
 * those with another tag, until a single-frame reply or a begin…end series of row frames completes
 * it. Receive timeouts surface as ValueError.Timeout, which Call retries up to twice with a new
 * tag; protocol errors propagate at once. ReadEvent waits for event frames, while ProbeInfo and
 * ProbeMgmtPort check reachability with one request and a deadline.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using ZalraDex.Services.Edge;

namespace ZalraDex.Services.Edge;

/// <summary>
/// edge 管理端口（UDP 5644）JSON 通道。每次 Call 同步收发，批量过滤 _tag，
/// 跳过 replacing / subscribe，返回业务帧列表。
///
/// 线协议：text = "{kind} {tag}[:1:{key}] {cmdline}"，kind ∈ {r,w,s}；
/// 回复帧回显 _tag。
/// </summary>
public sealed class JsonUdp : IDisposable
{
    public const int EdgeMgmtPort = 5644;

    /// <summary>
    /// Shared across every instance; only its value modulo 1000 is sent as the tag.
    /// </summary>
    private static int _tagCounter;

    private readonly Socket _sock;
    private readonly string _key;

    public JsonUdp(int port = EdgeMgmtPort, string key = N2nConfig.MgmKey)
    {
        _key = key;
        _sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Binding to port 0 takes an ephemeral local port. Connecting the UDP socket to loopback
        // lets Send and Receive omit endpoints and makes the OS drop datagrams from any other
        // source.
        _sock.Bind(new IPEndPoint(IPAddress.Any, 0));
        // One second per Receive; Rx hits this after each silent second, and Call treats the
        // resulting Timeout as a retryable attempt.
        _sock.ReceiveTimeout = 1000;
        _sock.Connect(new IPEndPoint(IPAddress.Loopback, port));
    }

    /// <summary>线程安全：自增须原子。</summary>
    private static string NextTag() =>
        ((Interlocked.Increment(ref _tagCounter) % 1000).ToString());

    private (string tagStr, string cmdStr) CmdStr(string msgType, string cmdline)
    {
        var tag = NextTag();
        var tagTokens = new List<string> { tag };
        // Only write and subscribe requests are signed, and only when a key is set. For tag 7 and
        // key k, a write of "stop" becomes "w 7:1:k stop", while a read stays "r 7 info".
        if ((msgType == "w" || msgType == "s") && !string.IsNullOrEmpty(_key))
        {
            tagTokens.Add("1"); // 签名模式
            tagTokens.Add(_key);
        }
        var tagField = string.Join(":", tagTokens);
        // The bare tag is returned separately because Rx matches replies against it, not against
        // the signed field.
        return (tag, $"{msgType} {tagField} {cmdline}");
    }

    // ── Receive：过滤 _tag，跳过 replacing/subscribe，返回业务帧列表 ──

    private List<JsonNode> Rx(string tagStr)
    {
        var buf = new byte[1024];
        while (true)
        {
            var (msg, _) = RecvJson(buf);
            // Frames with other tags, such as late replies to an earlier attempt, are skipped
            // rather than failing the call.
            var msgTag = msg["_tag"]?.GetValue<string>() ?? throw ValueError.Proto("Missing _tag field");
            if (msgTag != tagStr) continue; // 忽略 tag 不符的回复
            var msgType = msg["_type"]?.GetValue<string>() ?? throw ValueError.Proto("Missing _type field");
            switch (msgType)
            {
                case "error":
                    var errStr = msg["error"]?.GetValue<string>() ?? throw ValueError.Proto("Missing error field");
                    // A lone error frame ends the call as a Proto error, which Call does not
                    // retry.
                    throw ValueError.Proto("Error: " + errStr);
                case "replacing":
                    continue; // 唯一仍静默忽略的类型
                case "subscribe":
                    // A subscribe acknowledgement carries no rows; the events themselves arrive
                    // later through ReadEvent.
                    return new List<JsonNode>(); // 立即返回空列表
                case "begin":
                    var rows = new List<JsonNode>();
                    // An error inside a begin…end block is held so the rest of this reply is still
                    // consumed. The last error seen is thrown at end, and any rows collected are
                    // discarded.
                    ValueError? sawError = null; // 仅缓存，继续帧；到 end 时抛出
                    while (true)
                    {
                        // Each wait here also has the one-second timeout, so a block that stalls
                        // midway fails as Timeout and Call resends the whole request.
                        var m = RecvJson(buf).msg;
                        var mTag = m["_tag"]?.GetValue<string>() ?? throw ValueError.Proto("Missing _tag field");
                        if (mTag != tagStr) continue;
                        var mType = m["_type"]?.GetValue<string>() ?? throw ValueError.Proto("Missing _type field");
                        switch (mType)
                        {
                            case "end":
                                if (sawError != null) throw sawError;
                                return rows;
                            case "error":
                                // 缓存 error 帧，继续收帧至 end
                                var mErr = m["error"]?.GetValue<string>() ?? throw ValueError.Proto("Missing error field");
                                sawError = ValueError.Proto("Error: " + mErr);
                                break;
                            case "row":
                                // Only the tag and type fields are removed, so each returned row
                                // holds just its data fields.
                                StripMeta(m);
                                rows.Add(m);
                                break;
                            default:
                                throw ValueError.Proto("Unknown data type " + mType + " from edge");
                        }
                    }
                default:
                    throw ValueError.Proto("Unknown data type " + msgType + " from edge");
            }
        }
    }

    private (JsonNode msg, int len) RecvJson(byte[] buffer)
    {
        int n;
        try
        {
            n = _sock.Receive(buffer);
        }
        catch (SocketException ex)
        {
            // TimedOut, WouldBlock and Interrupted are grouped as timeouts so Call retries them;
            // any other socket error becomes a Proto failure.
            var timedOut = ex.SocketErrorCode == SocketError.TimedOut
                        || ex.SocketErrorCode == SocketError.WouldBlock
                        || ex.SocketErrorCode == SocketError.Interrupted;
            throw timedOut
                ? ValueError.Timeout("Recv error: " + ex.Message)
                : ValueError.Proto("Recv error: " + ex.Message);
        }
        catch (ObjectDisposedException ex)
        {
            // Dispose() 后再 Receive → 暴露为 ValueError
            throw ValueError.Proto("Recv error: " + ex.Message);
        }
        // Only the n received bytes are decoded, since the buffer is reused across frames.
        var text = Encoding.UTF8.GetString(buffer, 0, n);
        try
        {
            // JSON null 字面量解析为 null：强制抛 ValueError.Proto，避免调用方碰到 NRE
            var node = JsonNode.Parse(text) ?? throw ValueError.Proto("JSON parse error: null frame");
            return (node, n);
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw ValueError.Proto("JSON parse error: " + ex.Message);
        }
    }

    /// <summary>发请求并收完整回复列表。重试之间 sleep（600ms、1500ms）</summary>
    public List<JsonNode> Call(string msgType, string cmdline)
    {
        int[] retryDelays = { 600, 1500 };
        ValueError? lastEx = null;
        // At most three attempts: attempt 0 immediately, attempt 1 after 600 ms and attempt 2
        // after 1500 ms. The Math.Min clamp keeps the delay index inside the array.
        for (int attempt = 0; attempt <= retryDelays.Length; attempt++)
        {
            if (attempt > 0)
            {
                var delayMs = retryDelays[Math.Min(attempt - 1, retryDelays.Length - 1)];
                Log.Debug($"[n2n rpc] 第{attempt}次重试 cmd={cmdline} delay={delayMs}ms");
                Thread.Sleep(delayMs);
            }
            // A fresh tag for each attempt, so Rx filters out replies to an abandoned attempt.
            var (tagStr, cmdStr) = CmdStr(msgType, cmdline);
            try
            {
                var data = Encoding.UTF8.GetBytes(cmdStr);
                _sock.Send(data);
            }
            catch (SocketException ex)
            {
                lastEx = ValueError.Proto("Send error: " + ex.Message);
                // A failed send is recorded and retried like a timeout.
                continue;
            }

            try
            {
                return Rx(tagStr);
            }
            catch (ValueError ex) when (ex.Kind == ValueErrorKind.Timeout)
            {
                lastEx = ex;
            }
        }
        // Rethrows the most recent send or timeout error once the attempts run out.
        throw lastEx ?? ValueError.Proto("rpc call failed with no attempts");
    }

    public List<JsonNode> Read(string cmdline) => Call("r", cmdline);
    public List<JsonNode> Write(string cmdline) => Call("w", cmdline);
    public List<JsonNode> Sub(string cmdline) => Call("s", cmdline);

    /// <summary>
    /// 阻塞监听 subscribe 事件帧（_type 须为 event）。接收超时设为 1 小时；
    /// 其他类型帧抛 ValueError.Proto。
    /// </summary>
    public JsonNode ReadEvent()
    {
        // ReceiveTimeout is a socket property, so the one-hour wait also applies to any later Call
        // on this instance.
        _sock.ReceiveTimeout = 3600 * 1000;
        var buf = new byte[1024];
        var (msg, _) = RecvJson(buf);
        // No tag check is made here; any frame whose type is not event raises Proto.
        var msgType = msg["_type"]?.GetValue<string>() ?? throw ValueError.Proto("Missing _type field");
        if (msgType != "event")
            throw ValueError.Proto("Unexpected UDP frame type: _type=" + msgType
                                 + ", type=" + (msg["type"]?.GetValue<string>() ?? "unknown"));
        StripMeta(msg);
        return msg;
    }

    private static void StripMeta(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            obj.Remove("_tag");
            obj.Remove("_type");
        }
    }

    /// <summary>
    /// 一次性探活：发 "r {tag} info" 并在 timeout 内等匹配 _tag 的回复。
    /// 抛 ValueError.Timeout（逾时）或 ValueError.Proto（收包错误）；
    /// 不做 Call 的重试退避。
    /// </summary>
    public void ProbeInfo(TimeSpan timeout)
    {
        _sock.ReceiveTimeout = (int)timeout.TotalMilliseconds;
        var (tag, cmdStr) = CmdStr("r", "info");
        var data = Encoding.UTF8.GetBytes(cmdStr);
        _sock.Send(data);
        // The deadline is measured from after the send and bounds the total wait across ignored
        // frames, not each single Receive.
        var deadline = DateTime.UtcNow + timeout;
        var buf = new byte[1024];
        while (true)
        {
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) throw ValueError.Timeout("management port probe timeout");
            // Ceiling keeps a positive remainder below 1 ms from becoming 0, which Socket treats
            // as an infinite timeout.
            _sock.ReceiveTimeout = (int)Math.Ceiling(remaining.TotalMilliseconds);
            int n;
            try
            {
                n = _sock.Receive(buf);
            }
            catch (SocketException ex)
            {
                var timedOut = ex.SocketErrorCode == SocketError.TimedOut
                            || ex.SocketErrorCode == SocketError.WouldBlock
                            || ex.SocketErrorCode == SocketError.Interrupted;
                throw timedOut
                    ? ValueError.Timeout("Recv error: " + ex.Message)
                    : ValueError.Proto("Recv error: " + ex.Message);
            }
            JsonNode? msg;
            try
            {
                msg = JsonNode.Parse(Encoding.UTF8.GetString(buf, 0, n));
            }
            catch (System.Text.Json.JsonException)
            {
                // Unparseable or null frames are skipped instead of failing the probe, unlike in
                // RecvJson.
                continue; // 非 JSON 噪音帧
            }
            if (msg == null) continue;
            var msgTag = msg["_tag"]?.GetValue<string>();
            // Any frame with the request's tag counts, an error reply included, because it shows
            // the edge answered.
            if (msgTag == tag) return; // 匹配帧（任意 _type，含 error——edge 已响应）
        }
    }

    /// <summary>
    /// 5644 管理端口 JSON 通道是否可达。
    /// </summary>
    public static bool ProbeMgmtPort(int port = EdgeMgmtPort, TimeSpan? timeout = null)
    {
        var t = timeout ?? TimeSpan.FromMilliseconds(800);
        try
        {
            // The using declaration disposes the socket on every path, including the failures
            // caught below.
            using var json = new JsonUdp(port);
            json.ProbeInfo(t); // 默认 key = N2nConfig.MgmKey
            return true;
        }
        catch (Exception ex) when (ex is ValueError or SocketException)
        {
            // Only ValueError and SocketException mean unreachable; any other exception propagates
            // to the caller.
            return false;
        }
    }

    public void Dispose() => _sock.Dispose();
}
