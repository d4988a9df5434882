/*
 * Keeps at most one terminal window open. It builds the window on the first Open and forgets it
 * when it closes, so the next Open builds a fresh one.
 */
using Microsoft.UI.Xaml;
using ZalraDex.Pages.AnyScp;

namespace ZalraDex.Services;

/// <summary>AnyScp 独立窗口：创建 AnyScpShell，转发激活，关闭时断开全部会话。</summary>
public static class AnyScpWindowService
{
    public static Window? NativeWindow { get; private set; }

    /// <summary>打开（或激活）AnyScp 窗口；带主机草稿时在窗口里打开预填的新增主机对话框。</summary>
    public static void Open(AnyScpHostDraft? draft = null)
    {
        // The draft is queued before the window check, so an already open window also receives it.
        if (draft is not null) AnyScpImportService.QueueDraft(draft);
        if (NativeWindow is null)
        {
            var shell = new AnyScpShell();
            var window = new Window { Title = "AnyScp", Content = shell };
            window.AppWindow.Resize(new Windows.Graphics.SizeInt32(1280, 820));
            window.Activated += (_, e) =>
            {
                // Any activation state other than Deactivated reaches the shell.
                if (e.WindowActivationState != WindowActivationState.Deactivated) shell.OnWindowActivated();
            };
            window.Closed += (_, _) =>
            {
                shell.Shutdown();
                NativeWindow = null;
            };
            NativeWindow = window;
        }
        NativeWindow.Activate();
    }
}
