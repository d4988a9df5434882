/*
 * Manages the main window after the start registers it. Closing is cancelled and turned into hide,
 * minimize or a question to the user, and a real exit stops the engine off the UI thread before
 * shutting down. Size presets switch the window into a fixed compact mode whose sizes are not
 * saved; ordinary resizes are stored in UIState. The tray icon sits on the window's HWND, whose
 * messages are subclassed so that tray clicks open the window or a popup menu.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Reactor;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using ZalraDex.Localization;

namespace ZalraDex.Services.Platform;

using Services = ZalraDex.App.Services;

/// <summary>
/// The main window: size presets (splash, login, main), the close behaviour (ask, hide to the tray, minimize; remembered in
/// AppSettings.CloseWindowBehavior) and the tray icon (Win32 Shell_NotifyIcon on the main window's HWND).
/// </summary>
public sealed class WindowService
{
    /// <summary>
    /// The callback message the shell sends to the subclassed window for tray events.
    /// </summary>
    private const uint WmTray = 0x8000 + 1; // WM_APP + 1
    private const uint WmLButtonUp = 0x0202, WmRButtonUp = 0x0205, WmLButtonDblClk = 0x0203;
    private const uint NimAdd = 0, NimModify = 1, NimDelete = 2;
    private const uint NifMessage = 1, NifIcon = 2, NifTip = 4;
    /// <summary>
    /// Command ids returned by the tray menu. They must not be 0, because TrackPopupMenu returns 0
    /// when nothing was chosen.
    /// </summary>
    private const uint MenuShow = 1, MenuExit = 2, MenuUpdates = 3;

    /// <summary>
    /// Set only by ExitApp, so the Closing handler lets the window close instead of cancelling it.
    /// </summary>
    private bool _exiting;
    private bool _compact;
    private bool _trayAdded;
    private string _tooltip = "";
    private nint _hwnd;
    /// <summary>
    /// Kept in a field so that the delegate given to native code is not collected while the
    /// subclass is installed.
    /// </summary>
    private SubclassProc? _subclass;

    /// <summary>The main window the start registered.</summary>
    public ReactorWindow? MainWindow { get; private set; }

    /// <summary>Set by the shell on every render; the splash size is not remembered as the main size.</summary>
    public bool IsSplashActive { get; set; }

    /// <summary>Raised when a close request has no remembered behaviour: the shell asks the user.</summary>
    public event Action? AskCloseRequested;

    public void Register(ReactorWindow window)
    {
        MainWindow = window;
        _hwnd = Microsoft.UI.Win32Interop.GetWindowFromWindowId(window.AppWindow!.Id);
        // Every close, including the title bar's, is cancelled and sent through RequestClose,
        // unless ExitApp is running.
        window.AppWindow.Closing += (_, e) =>
        {
            if (_exiting) return;
            e.Cancel = true;
            RequestClose();
        };
        window.AppWindow.Changed += (w, e) =>
        {
            if (!e.DidSizeChange || _compact || IsSplashActive || w.Presenter is not OverlappedPresenter p) return;
            if (p.State == OverlappedPresenterState.Minimized) return;
            // While maximized, the stored normal size is kept and only the maximized flag changes,
            // so a later restore uses the size from before maximizing.
            var max = p.State == OverlappedPresenterState.Maximized;
            var ui = Services.UIState.Current;
            Services.UIState.SetWindowSize(max ? ui.WindowWidth : w.Size.Width, max ? ui.WindowHeight : w.Size.Height, max);
        };
    }

    public void RequestClose()
    {
        var behavior = Services.Settings.Current.CloseWindowBehavior;
        // Any other saved value, including an empty one, raises AskCloseRequested.
        if (behavior is "hide" or "minimize") ApplyCloseAction(behavior, false);
        else AskCloseRequested?.Invoke();
    }

    public void ApplyCloseAction(string action, bool remember)
    {
        if (remember) Services.Settings.Update(s => s.CloseWindowBehavior = action);
        var app = MainWindow?.AppWindow;
        if (app is null) return;
        // Any action other than minimize hides the window, which leaves the tray icon as the way
        // back.
        if (action == "minimize") (app.Presenter as OverlappedPresenter)?.Minimize();
        else app.Hide();
    }

    public void ExitApp()
    {
        _exiting = true;
        RemoveTray();
        // The shell shows "exiting" (UIState.EdgeStopping) while the engine stops, as logging out stops it.
        Services.UIState.SetEdgeStopping(true);
        // Captured on the UI thread so that the worker can queue Exit back to it; if queueing
        // fails, Exit is called from the worker.
        var dispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        Task.Run(() =>
        {
            try { Services.EdgeMonitor.StopListening(); Edge.EdgeProcessManager.ForceKillAllEdgeProcesses(); }
            catch (Exception ex) { Services.Log.Error(ex, "退出时停止 Edge 失败"); }
            if (dispatcher?.TryEnqueue(Application.Current.Exit) != true) Application.Current.Exit();
        });
    }

    public void EnterSplashSize() => Compact(520, 400);

    public void EnterLoginSize() => Compact(960, 640);

    public void RestoreMainWindowSize()
    {
        var app = MainWindow?.AppWindow;
        _compact = false;
        if (app?.Presenter is not OverlappedPresenter p) return;
        var ui = Services.UIState.Current;
        // The presets turn resizing off, so it is turned back on before the saved size is applied.
        p.IsResizable = p.IsMaximizable = true;
        // Saved sizes come from AppWindow.Size and are applied as they are; only the 1280×820
        // default goes through DPI scaling.
        if (ui.WindowWidth > 0 && ui.WindowHeight > 0) app.Resize(new((int)ui.WindowWidth, (int)ui.WindowHeight));
        else Resize(app, 1280, 820);
        Center(app);
        if (ui.WindowMaximized) p.Maximize();
    }

    private void Compact(int width, int height)
    {
        var app = MainWindow?.AppWindow;
        _compact = true;
        if (app?.Presenter is not OverlappedPresenter p) return;
        // A maximized window is restored first, so the fixed size applies to a normal window.
        if (p.State == OverlappedPresenterState.Maximized) p.Restore();
        p.IsResizable = p.IsMaximizable = false;
        Resize(app, width, height);
        Center(app);
    }

    private void Resize(AppWindow app, int width, int height)
    {
        // Sizes are given in 96-DPI units: at 144 DPI, 960×640 becomes 1440×960. Without an HWND,
        // no scaling is applied.
        var scale = _hwnd != 0 ? GetDpiForWindow(_hwnd) / 96.0 : 1.0;
        app.Resize(new((int)(width * scale), (int)(height * scale)));
    }

    private static void Center(AppWindow app)
    {
        var area = DisplayArea.GetFromWindowId(app.Id, DisplayAreaFallback.Primary).WorkArea;
        // Centres the window in the work area of its display, or of the primary display, so the
        // taskbar is left out.
        app.Move(new(area.X + (area.Width - app.Size.Width) / 2, area.Y + (area.Height - app.Size.Height) / 2));
    }

    // ── tray ──

    public void EnsureTray()
    {
        // Adds the icon at most once, and only after Register has set the HWND.
        if (_trayAdded || _hwnd == 0) return;
        _subclass = OnWindowMessage;
        SetWindowSubclass(_hwnd, _subclass, 1, 0);
        // The localized default is used only when no text has been given, so a text from an
        // earlier UpdateTrayTooltip call is kept.
        if (_tooltip.Length == 0) _tooltip = I18n.T("tray.tooltip");
        var data = TrayData(NifMessage | NifIcon | NifTip);
        // If the add fails, later tooltip updates and the removal are skipped.
        _trayAdded = Shell_NotifyIconW(NimAdd, ref data);
    }

    public void UpdateTrayTooltip(string text)
    {
        _tooltip = text;
        if (!_trayAdded) return;
        var data = TrayData(NifTip);
        Shell_NotifyIconW(NimModify, ref data);
    }

    private void RemoveTray()
    {
        if (!_trayAdded) return;
        var data = TrayData(0);
        Shell_NotifyIconW(NimDelete, ref data);
        _trayAdded = false;
    }

    private NotifyIconData TrayData(uint flags) => new()
    {
        cbSize = (uint)Marshal.SizeOf<NotifyIconData>(),
        hWnd = _hwnd,
        uID = 1,
        uFlags = flags,
        uCallbackMessage = WmTray,
        hIcon = LoadIconW(0, 32512), // IDI_APPLICATION
        szTip = _tooltip.Length > 127 ? _tooltip[..127] : _tooltip,
    };

    private nint OnWindowMessage(nint hwnd, uint msg, nint wParam, nint lParam, nint id, nint data)
    {
        if (msg == WmTray)
        {
            // The low word of lParam is the mouse message for the icon.
            var ev = (uint)(lParam & 0xFFFF);
            if (ev is WmLButtonUp or WmLButtonDblClk) ShowMainWindow();
            else if (ev == WmRButtonUp) ShowTrayMenu();
            return 0;
        }
        return DefSubclassProc(hwnd, msg, wParam, lParam);
    }

    private void ShowMainWindow()
    {
        var app = MainWindow?.AppWindow;
        if (app is null) return;
        app.Show();
        if (app.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } p) p.Restore();
        SetForegroundWindow(_hwnd);
    }

    private void ShowTrayMenu()
    {
        var menu = CreatePopupMenu();
        AppendMenuW(menu, 0, MenuShow, I18n.T("tray.showWindow"));
        AppendMenuW(menu, 0, MenuUpdates, I18n.T("titlebar.menuItems.checkUpdates"));
        AppendMenuW(menu, 0, MenuExit, I18n.T("tray.exitApp"));
        GetCursorPos(out var pt);
        // The window is brought to the foreground before the menu opens; without this, a Win32
        // popup menu may stay open when the user clicks elsewhere.
        SetForegroundWindow(_hwnd);
        // TPM_RETURNCMD makes the call return the chosen id instead of posting WM_COMMAND, and the
        // menu is destroyed before the choice is acted on.
        var cmd = TrackPopupMenu(menu, 0x0100 /* TPM_RETURNCMD */, pt.X, pt.Y, 0, _hwnd, 0);
        DestroyMenu(menu);
        if (cmd == MenuShow) ShowMainWindow();
        else if (cmd == MenuUpdates) ZalraDex.Pages.Shell.MainShell.CheckUpdatesFromMenu();
        else if (cmd == MenuExit) ExitApp();
    }

    private delegate nint SubclassProc(nint hwnd, uint msg, nint wParam, nint lParam, nint id, nint data);

    /// <summary>
    /// Follows the NOTIFYICONDATAW layout field by field; cbSize tells the shell which layout is
    /// passed, so the fields must keep their order and sizes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    private struct Point { public int X, Y; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool Shell_NotifyIconW(uint message, ref NotifyIconData data);
    [DllImport("comctl32.dll")] private static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nint id, nint data);
    [DllImport("comctl32.dll")] private static extern nint DefSubclassProc(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern nint LoadIconW(nint instance, nint name);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool AppendMenuW(nint menu, uint flags, nuint id, string text);
    [DllImport("user32.dll")] private static extern uint TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint hwnd, nint rect);
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint menu);
}
