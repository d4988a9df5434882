// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
namespace Microsoft.UI.Reactor;

/// <summary>The window a host draws in: the window the start gives it (MoreShell.cs), or none in tests, where its events never fire.</summary>
public sealed partial class ReactorWindow
{
    public event EventHandler? Activated;
    public event EventHandler? Deactivated;
    public event EventHandler<WindowState>? StateChanged;
}

public enum WindowState { Normal, Minimized, Maximized }
