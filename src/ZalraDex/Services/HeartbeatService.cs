using System.Text.Json;
using ZalraDex.Services.Api;

namespace ZalraDex.Services;

/// <summary>The node heartbeat: tells the server this node and its connected groups, every minute and on demand.</summary>
public sealed class HeartbeatService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly ApiClient _api;
    private readonly object _gate = new();
    private Timer? _timer;

    public HeartbeatService(ApiClient api) => _api = api;

    public void Start()
    {
        lock (_gate)
            _timer ??= new Timer(_ => _ = SendNowAsync(), null, TimeSpan.Zero, Interval);
    }

    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    public async Task SendNowAsync()
    {
        try
        {
            var reply = await _api.PostAsync<JsonElement>("api/brivivio/node/heartbeat", new
            {
                nodeId = App.Services.MachineId.GetMachineId(),
                groupIds = App.Services.Connections.Current.ConnectList.ToArray(),
            });
            Replied?.Invoke(reply);
        }
        catch (Exception ex)
        {
            App.Services.Log.Warn("[heartbeat] 心跳上报失败: " + ex.Message);
        }
    }

    /// <summary>The server's answer (the node's billing state).</summary>
    public event Action<JsonElement>? Replied;
}
