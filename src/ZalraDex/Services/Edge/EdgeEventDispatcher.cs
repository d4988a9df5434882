namespace ZalraDex.Services.Edge;

/// <summary>Connect / disconnect requests that the server pushes to this node through the edge's event frames.</summary>
public static class EdgeEventDispatcher
{
    public static event Action<string>? RemoteConnectRequested;
    public static event Action<string>? RemoteDisconnectRequested;

    internal static void Dispatch(string type, string community)
    {
        switch (type)
        {
            case "connect": RemoteConnectRequested?.Invoke(community); break;
            case "disconnect": RemoteDisconnectRequested?.Invoke(community); break;
        }
    }
}
