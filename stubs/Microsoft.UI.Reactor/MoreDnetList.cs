// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
namespace Microsoft.UI.Reactor;

/// <summary>The app's windows; this stand-in opens none, so there is no active window.</summary>
public static class Apps
{
    public static ReactorWindow? ActiveWindow => null;
}
