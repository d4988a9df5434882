/*
 * Keeps a single settings window: the first call creates it and later calls reuse it. Each call
 * unmounts the old SettingsShell, sets the start page and mounts a new host, so the open window
 * switches to the requested page. Closing the window unmounts the shell and forgets the window.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Hosting;
using Microsoft.UI.Xaml;
using ZalraDex.Localization;
using ZalraDex.Pages.Settings;

namespace ZalraDex.Services;

/// <summary>偏好设置窗口：承载 SettingsShell；已打开时切到指定页并激活。</summary>
internal static class SettingsWindowService
{
    private static Window? _window;
    /// <summary>
    /// Left set after the window closes, and replaced when the next window is created.
    /// </summary>
    private static ReactorWindow? _owning;

    public static void OpenSettings() => OpenSettingsPage(0);

    public static void OpenSettingsPage(int index)
    {
        SettingsShell.InitialPageIndex = index;
        SettingsShell.Host?.Unmount();
        if (_window == null)
        {
            _window = new Window { Title = I18n.T("settingPageTitle.windowTitle"), ExtendsContentIntoTitleBar = true };
            _window.AppWindow.Resize(new Windows.Graphics.SizeInt32(960, 680));
            _owning = new ReactorWindow(_window);
            _window.Closed += (_, _) =>
            {
                SettingsShell.Host?.Unmount();
                SettingsShell.Host = null;
                _window = null;
            };
        }
        SettingsShell.Host = new ReactorHost(_owning!);
        SettingsShell.Host.Mount(Factories.Component<SettingsShell>());
        _window.Activate();
    }
}
