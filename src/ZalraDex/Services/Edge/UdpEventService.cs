/*
 * Keeps at most one JsonUdp subscribed to the edge's debug events. A background thread reads it
 * and forwards each event that has a community to the dispatcher. Reset disposes the channel under
 * the lock. When the thread ends, it clears the slot itself, so EnsureDebugSubscription can start
 * a new listener.
 */
namespace ZalraDex.Services.Edge;

/// <summary>The edge's "debug" event subscription: one background listener handing event frames to <see cref="EdgeEventDispatcher"/>.</summary>
public static class UdpEventService
{
    private static readonly object Gate = new();
    private static JsonUdp? _current;

    /// <summary>Starts the listener unless one is running.</summary>
    public static void EnsureDebugSubscription()
    {
        lock (Gate)
        {
            if (_current != null) return;
            var udp = new JsonUdp(GroupRpc.Port);
            _current = udp;
            new Thread(() => Listen(udp)) { IsBackground = true, Name = "edge-events" }.Start();
        }
    }

    /// <summary>Drops the listener (the edge that knew it is being replaced).</summary>
    internal static void Reset()
    {
        lock (Gate)
        {
            _current?.Dispose();
            _current = null;
        }
    }

    private static void Listen(JsonUdp udp)
    {
        try
        {
            // Read timeouts are expected between events and only restart the wait; any other
            // exception ends the listener.
            udp.Sub("debug");
            while (true)
            {
                try
                {
                    var ev = udp.ReadEvent();
                    var community = ev["community"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(community))
                        EdgeEventDispatcher.Dispatch(ev["type"]?.GetValue<string>() ?? "", community);
                }
                catch (ValueError ex) when (ex.Kind == ValueErrorKind.Timeout)
                {
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("[edge-events] 订阅结束: " + ex.Message);
        }
        finally
        {
            // The slot is cleared only if it still holds this channel, so an old listener ending
            // cannot drop a listener started after a Reset.
            lock (Gate)
            {
                if (_current == udp) _current = null;
            }
            udp.Dispose();
        }
    }
}
