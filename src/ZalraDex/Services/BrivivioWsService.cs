/*
 * Shares one WebSocket connection among every subscribed callback. Subscribe registers a callback
 * and starts a background receive loop if none is running, and Unsubscribe tears everything down
 * once the last callback leaves. RunAsync reads whole messages through ReceiveMessageAsync, parses
 * each as JSON and hands a cloned root element to a copy of the callback list. Mutable state is
 * guarded by _gate. Each loop owns a CancellationTokenSource, and only the loop whose token still
 * matches _cts may clear that state and arm the three-second reconnect timer.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using ZalraDex.Services.Logging;

namespace ZalraDex.Services;

/// <summary>
/// 公共 WebSocket 收发布服务。Subscribe 时传入 url，
/// 全局只有一个 socket（多 caller 共用）。同时只能有一个 URL；重复调用覆盖 url。
/// </summary>
public sealed class BrivivioWsService : IDisposable
{
    /// <summary>
    /// Used until a Subscribe call passes a non-blank url; that url then replaces it for every
    /// caller.
    /// </summary>
    public const string DefaultUrl = "wss://api.service.example";

    private readonly LogService _log;

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Read only when a loop starts, so a url given while already connected takes effect at the
    /// next connect or reconnect.
    /// </summary>
    private string _url = DefaultUrl;
    private Timer? _reconnectTimer;
    private bool _running;
    private readonly object _gate = new();
    private readonly List<Action<JsonElement>> _callbacks = new();

    public BrivivioWsService(LogService log)
    {
        _log = log;
    }

    /// <summary>订阅消息回调；首次调用时建立连接。</summary>
    public void Subscribe(Action<JsonElement> callback, string? url = null)
    {
        if (callback is null) return;
        lock (_gate)
        {
            if (!_callbacks.Contains(callback)) _callbacks.Add(callback);
            if (!string.IsNullOrWhiteSpace(url)) _url = url;
            EnsureConnectedLocked();
        }
    }

    /// <summary>取消回调；最后一个 caller 离开后关闭 socket。</summary>
    public void Unsubscribe(Action<JsonElement> callback)
    {
        lock (_gate)
        {
            _callbacks.Remove(callback);
            if (_callbacks.Count == 0) ShutdownLocked();
        }
    }

    private void EnsureConnectedLocked()
    {
        // Callers hold _gate. Returns when a loop is already running or nobody is subscribed,
        // which is also how a pending reconnect does nothing after everyone has unsubscribed.
        if (_running || _callbacks.Count == 0) return;
        _running = true;
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
        var url = _url;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = Task.Run(() => RunAsync(url, cts.Token));
    }

    private async Task RunAsync(string url, CancellationToken ct)
    {
        try
        {
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri(url), ct);
            lock (_gate) { _ws = ws; }
            _log.Info($"[ws] websocket connect success");
            var buffer = new byte[65536];
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                var message = await ReceiveMessageAsync(ws, buffer, ct);
                if (message is null) break;           // 服务端发了 close frame
                JsonElement root;
                try
                {
                    using var doc = JsonDocument.Parse(message);
                    // Clone detaches the element from the document disposed at the end of this
                    // block, so callbacks may keep it after they return.
                    root = doc.RootElement.Clone();
                }
                catch (JsonException) { continue; }   // 忽略非法 JSON
                Action<JsonElement>[] snapshot;
                // Callbacks run on a copy, outside the lock, so a callback may Subscribe or
                // Unsubscribe without changing the list being enumerated.
                lock (_gate) { snapshot = _callbacks.ToArray(); }
                foreach (var cb in snapshot)
                {
                    try { cb(root); }
                    catch (Exception ex) { _log.Error(ex, "[ws] 订阅回调异常"); }
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            _log.Warn($"[ws] websocket close: {ex.Message}");
        }
        finally
        {
            lock (_gate)
            {
                // A mismatch means ShutdownLocked already set _cts to null or a newer loop
                // replaced it; this stale loop then touches nothing. The cancellation path also
                // reaches here.
                if (_cts is not null && _cts.Token == ct)
                {
                    _ws = null;
                    _cts.Dispose();
                    _cts = null;
                    _running = false;
                    if (_callbacks.Count > 0)
                    {
                        _reconnectTimer?.Dispose();
                        // One-shot timer: it fires once after three seconds and calls
                        // EnsureConnectedLocked under the lock, which starts a new loop with the
                        // current _url.
                        _reconnectTimer = new Timer(_ =>
                        {
                            lock (_gate) { EnsureConnectedLocked(); }
                        }, null, TimeSpan.FromSeconds(3), Timeout.InfiniteTimeSpan);
                    }
                }
            }
        }
    }

    /// <summary>读取一整条 text 消息（拼接分片）；返回 null 表示对端发了 close frame。</summary>
    private static async Task<string?> ReceiveMessageAsync(ClientWebSocket ws, byte[] buffer, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            // The 64 KiB buffer is reused for each frame; a longer message arrives in several
            // receives, which are appended to ms until EndOfMessage.
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return null;
            }
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private void ShutdownLocked()
    {
        // Clearing the callbacks means Dispose also drops every subscriber, and a later Subscribe
        // starts afresh.
        _callbacks.Clear();
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        _ws?.Dispose();
        _ws = null;
        _running = false;
    }

    public void Dispose()
    {
        lock (_gate) { ShutdownLocked(); }
    }
}
