// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
namespace Microsoft.UI.Reactor;

/// <summary>The window a host draws in; this stand-in opens none, so its events never fire.</summary>
public sealed class ReactorWindow
{
    public event EventHandler? Activated;
    public event EventHandler? Deactivated;
    public event EventHandler<WindowState>? StateChanged;

    public Microsoft.UI.Windowing.AppWindow? AppWindow => null;
    public Microsoft.UI.Xaml.Window? NativeWindow => null;

    public void Close() { }
}

public enum WindowState { Normal, Minimized, Maximized }
