// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
// The window side the shell calls: a plain holder of the WinUI window the start gives it, and a host that takes that
// window before it mounts its root (MainShell reads MainShell.Host.OwningWindow in its first effects).
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace Microsoft.UI.Reactor
{
    public sealed partial class ReactorWindow
    {
        public ReactorWindow(Window window)
        {
            NativeWindow = window;
            window.Activated += (_, e) =>
            {
                if (e.WindowActivationState == WindowActivationState.Deactivated) Deactivated?.Invoke(this, EventArgs.Empty);
                else Activated?.Invoke(this, EventArgs.Empty);
            };
            window.AppWindow.Changed += (_, e) => { if (e.DidPresenterChange || e.DidSizeChange) StateChanged?.Invoke(this, State); };
        }

        public Window? NativeWindow { get; }
        public AppWindow? AppWindow => NativeWindow?.AppWindow;

        private WindowState State => (AppWindow?.Presenter as OverlappedPresenter)?.State switch
        {
            OverlappedPresenterState.Minimized => WindowState.Minimized,
            OverlappedPresenterState.Maximized => WindowState.Maximized,
            _ => WindowState.Normal,
        };

        public void Close() => NativeWindow?.Close();
    }
}

namespace Microsoft.UI.Reactor.Hosting
{
    public sealed partial class ReactorHost
    {
        /// <summary>A host for <paramref name="window"/>; <see cref="Mount"/> renders its root.</summary>
        public ReactorHost(ReactorWindow window) => OwningWindow = window;

        /// <summary>The window that shows the host; none for a host built from its root alone.</summary>
        public ReactorWindow? OwningWindow { get; }

        public void Mount(Element root)
        {
            _root = root;
            Render();
        }
    }
}
