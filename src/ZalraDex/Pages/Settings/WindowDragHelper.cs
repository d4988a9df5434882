/*
 * Hands a pointer press on a custom title bar to Windows as a caption click, so the system's own
 * window move follows the pointer.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;

namespace ZalraDex.Pages.Settings;

/// <summary>自绘标题栏拖动：把按下交给系统的标题栏移动。</summary>
internal static class WindowDragHelper
{
    private const uint WmNcLButtonDown = 0x00A1;
    private const nint HtCaption = 2;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    public static void StartMove(AppWindow appWindow)
    {
        var hwnd = Microsoft.UI.Win32Interop.GetWindowFromWindowId(appWindow.Id);
        // The pressed element holds mouse capture; releasing it lets the system take over the
        // drag.
        ReleaseCapture();
        SendMessage(hwnd, WmNcLButtonDown, HtCaption, 0);
    }
}
