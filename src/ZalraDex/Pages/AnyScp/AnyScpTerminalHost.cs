/*
 * Hosts the xterm.js terminal page inside a WebView2 and relays bytes between it and the caller
 * through events and methods. Loading the control starts WebView2 creation. Once the core is
 * initialized, the page is served from a local folder under a virtual host name, and the page's
 * "ready" message completes the task that WaitReadyAsync returns. Every outgoing call goes through
 * Post, which serializes an anonymous object carrying a type field to JSON. OnWebMessage parses
 * incoming JSON and dispatches on its type to raise InputReceived or PtyResized. The right-click
 * menu reads the page selection by script, shows a native popup menu and acts on the chosen
 * command through the clipboard.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace ZalraDex.Pages.AnyScp;

/// <summary>
/// 把 anySCP 的 xterm.js 塞进一个 WebView2，并通过事件和方法与 SSH 会话的字节流对接。
///
/// 字节流两个方向，一边进一边出：
/// <code>
///   SSH 远端 ──ShellStream──&gt; App ──PostWebMessage──&gt; xterm.js 渲染
///   你的键盘 ──xterm.js onData──&gt; App ──ShellStream.Write──&gt; SSH 远端
/// </code>
/// App 不解析 ANSI，屏幕长什么样完全由 xterm.js 决定。
/// </summary>
public sealed class AnyScpTerminalHost : UserControl
{
    /// <summary>
    /// Host name mapped to the Assets/anyscp folder in InitializeAsync and also used to build the
    /// page URL, so both uses must stay in step.
    /// </summary>
    private const string VirtualHost = "anyscp.local";

    private readonly WebView2 _webView = new();
    /// <summary>
    /// Completed once, by the first "ready" message; TrySetResult makes repeated ready messages
    /// harmless. Continuations run asynchronously so awaiting code does not run inline inside the
    /// WebView message handler.
    /// </summary>
    private readonly TaskCompletionSource _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Carried unchanged for the owner; the pane tags its button events with it.
    /// </summary>
    public string SessionId { get; }

    /// <summary>xterm.js 产出的输入字节流（键盘 + 粘贴），传给 <see cref="AnySshSession.SendInput"/>。</summary>
    public event Action<byte[]>? InputReceived;

    /// <summary>xterm.js 容器大小变了，调用方把新的列行数转发给 <see cref="AnySshSession.ResizePty"/>。</summary>
    public event Action<int, int>? PtyResized;

    public AnyScpTerminalHost(string sessionId)
    {
        SessionId = sessionId;

        // 默认底色是白的，黑色终端里会闪一下白底；先透明，等 xterm.js 画完自己铺底色。
        _webView.DefaultBackgroundColor = Microsoft.UI.Colors.Transparent;
        // Subscribed before the core exists so that no message from the page can arrive without a
        // handler.
        _webView.WebMessageReceived += OnWebMessage;
        // Start-up order: Loaded calls EnsureCoreWebView2Async, which raises
        // CoreWebView2Initialized, which maps the folder and navigates. Until then CoreWebView2 is
        // null and Post sends nothing.
        _webView.CoreWebView2Initialized += (_, _) => InitializeAsync();
        Loaded += (_, _) => _ = _webView.EnsureCoreWebView2Async();

        Content = _webView;
    }

    /// <summary>等 xterm.js 页面发来 ready。</summary>
    public Task WaitReadyAsync() => _ready.Task;

    // --- 宿主 -> xterm.js --------------------------------------------

    /// <summary>把 SSH 收到的字节写进终端。字节原样进 xterm.js，ANSI 颜色由 xterm.js 自己解析。</summary>
    public void WriteOutput(byte[] data) =>
        Post(new { type = "write", b64 = Convert.ToBase64String(data) });

    public void FocusTerminal()
    {
        // 先把 WebView2 自己拿到键盘焦点（走 WinUI 的焦点系统，和其它 TextBox 的焦点顺序一致），
        // 再让 web 页面内部的 xterm.js 拿到 DOM 焦点。
        _webView.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        // If the page is not loaded yet, this message is dropped by Post while the WinUI focus
        // above still applies.
        Post(new { type = "focus" });
    }

    /// <summary>触发 xterm.js 按容器尺寸重新适配列行数（窗口缩放、分屏变化、视图可见性变化时调用）。</summary>
    public void NotifyContainerResized() => Post(new { type = "resize" });

    /// <summary>
    /// Only posts the text to the page; nothing is written to the SSH session from this method.
    /// </summary>
    public void PasteText(string text) => Post(new { type = "paste", text });

    // --- 选区读取、复制菜单 -------------------------------------------
    //
    // xterm.js 的选区在 WebView2 内部的 DOM 里，WinUI 侧只能通过脚本异步读取。
    // 右键菜单用 TrackPopupMenuEx 弹原生菜单；“复制”只在有选区时可用，“粘贴”始终可用。

    /// <summary>xterm.js 当前选中的文本，没选中返回 null。</summary>
    public async Task<string?> GetSelectionAsync()
    {
        // Before the core exists there is no page to query, so there is no selection.
        if (_webView.CoreWebView2 is null) return null;
        try
        {
            // ExecuteScriptAsync returns the script result as JSON, so a string comes back quoted
            // and escaped. Parsing it yields the raw text: a result of "\"ls -l\"" gives ls -l.
            var result = await _webView.CoreWebView2.ExecuteScriptAsync("window.getSelectionText()");
            using var doc = System.Text.Json.JsonDocument.Parse(result);
            var text = doc.RootElement.GetString();
            // An empty selection is folded into null, so callers test a single case.
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch (Exception ex)
        {
            App.Services.Log.Warn($"anySCP 读取终端选区失败：{ex.Message}");
            return null;
        }
    }

    /// <summary>清掉 xterm.js 的选区。</summary>
    public void ClearSelection() => Post(new { type = "clearSelection" });

    /// <summary>
    /// 在指定位置弹出右键菜单：复制（仅有选区时可用）、粘贴。
    /// </summary>
    public async void ShowContextMenu(Windows.Foundation.Point positionInHost)
    {
        // The selection is read before the menu is built because the Copy item's enabled state
        // depends on it. The text captured here is what Copy later puts on the clipboard.
        var sel = await GetSelectionAsync();

        // MF_GRAYED disables Copy when nothing is selected; 0 leaves the item enabled.
        uint hasSel = sel is null ? UnsafeNative.MF_GRAYED : 0u;
        var menu = UnsafeNative.CreatePopupMenu();
        // Ids 1 and 2 are the values TrackPopupMenuEx returns for Copy and Paste below.
        UnsafeNative.AppendMenuW(menu, 0u | hasSel, 1, "复制");
        UnsafeNative.AppendMenuW(menu, 0u, 2, "粘贴");

        var pt = ToClientPhysicalPoint(positionInHost);
        var hwnd = UnsafeNative.AnyScpHwnd;
        // TrackPopupMenuEx expects screen coordinates, so the client-area pixel point is converted
        // against the window handle.
        UnsafeNative.ClientToScreen(hwnd, ref pt);
        // A popup menu whose owner window is not in the foreground may fail to close when the user
        // clicks elsewhere, so the owner is brought forward first.
        UnsafeNative.SetForegroundWindow(hwnd);

        // TPM_RETURNCMD makes the call return the chosen id, or 0 when the menu is dismissed,
        // instead of posting a command message. TPM_RIGHTBUTTON lets the right button pick items.
        var cmd = UnsafeNative.TrackPopupMenuEx(
            menu, UnsafeNative.TPM_RETURNCMD | UnsafeNative.TPM_RIGHTBUTTON, pt.X, pt.Y, hwnd);
        UnsafeNative.DestroyMenu(menu);

        // After a copy, the selection is cleared in the page.
        if (cmd == 1 && sel is not null)
        {
            SetClipboardText(sel);
            ClearSelection();
        }
        else if (cmd == 2)
        {
            // An empty clipboard, or one that cannot be read, gives null or empty text, and
            // nothing is pasted.
            var text = GetClipboardText();
            if (!string.IsNullOrEmpty(text)) PasteText(text);
        }
    }

    // --- 生命周期 ----------------------------------------------------

    private async void InitializeAsync()
    {
        try
        {
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                VirtualHost,
                System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "anyscp"),
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);

            _webView.CoreWebView2.Navigate($"https://{VirtualHost}/xterm.html");
        }
        catch (Exception ex)
        {
            // 初始化失败要记下来，方便排查。
            App.Services.Log.Error(ex, "anySCP 终端 WebView 初始化失败");
        }
    }

    private void OnWebMessage(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Declared outside the try so the catch can log which message type failed.
        string? type = null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
            type = doc.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;

            switch (type)
            {
                case "ready":
                    // Completes WaitReadyAsync, then asks the page to fit itself to the container
                    // right away so a resize message with the first size can follow.
                    _ready.TrySetResult();
                    Post(new { type = "resize" });
                    break;
                case "input":
                    if (doc.RootElement.TryGetProperty("b64", out var b64))
                        InputReceived?.Invoke(Convert.FromBase64String(b64.GetString() ?? ""));
                    break;
                case "resize":
                    if (doc.RootElement.TryGetProperty("cols", out var cols)
                        && doc.RootElement.TryGetProperty("rows", out var rows))
                        PtyResized?.Invoke(cols.GetInt32(), rows.GetInt32());
                    break;
            }
        }
        catch (Exception ex)
        {
            // 消息体里可能夹带用户输入的字节流，只记类型，不记全体内容。
            App.Services.Log.Warn($"anySCP 终端消息处理失败（type={type}）：{ex.Message}");
        }
    }

    private void Post(object message)
    {
        // The null-conditional call skips sending while the core does not exist; exceptions from a
        // page that is gone are swallowed.
        try { _webView.CoreWebView2?.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(message)); }
        catch
        {
            // 页面还没初始化完，或者已经导航走了；这种情况下直接丢掉。
        }
    }

    // --- 右键菜单：P/Invoke + 坐标换算 + 剪贴板 ------------------------

    /// <summary>右键菜单用到的 user32 函数和常量。</summary>
    private static class UnsafeNative
    {
        /// <summary>
        /// Laid out like the Win32 POINT structure, two 32-bit ints, so it can be passed by ref to
        /// ClientToScreen.
        /// </summary>
        public struct Point { public int X, Y; public Point(int x, int y) { X = x; Y = y; } }
        public const uint MF_STRING = 0x00000000;
        public const uint MF_GRAYED = 0x00000001;
        public const uint TPM_RETURNCMD = 0x0100;
        public const uint TPM_RIGHTBUTTON = 0x0002;

        [System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true)]
        public static extern System.IntPtr CreatePopupMenu();

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern bool AppendMenuW(System.IntPtr menu, uint flags, System.UIntPtr id, string text);

        [System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool DestroyMenu(System.IntPtr menu);

        [System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true)]
        public static extern uint TrackPopupMenuEx(System.IntPtr menu, uint flags, int x, int y, System.IntPtr hwnd, System.IntPtr tpmParams = default);

        [System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool SetForegroundWindow(System.IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true)]
        public static extern uint GetDpiForWindow(System.IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool ClientToScreen(System.IntPtr hwnd, ref Point point);

        /// <summary>
        /// Returns IntPtr.Zero when the window service has no native window; otherwise it returns
        /// the handle of that WinUI window.
        /// </summary>
        public static System.IntPtr AnyScpHwnd
        {
            get
            {
                var window = Services.AnyScpWindowService.NativeWindow;
                if (window is null) return System.IntPtr.Zero;
                return WinRT.Interop.WindowNative.GetWindowHandle(window);
            }
        }
    }

    /// <summary>把宿主内的逻辑坐标换算成窗口客户区的物理像素坐标。</summary>
    private UnsafeNative.Point ToClientPhysicalPoint(Windows.Foundation.Point logical)
    {
        // Origin of the WebView in window coordinates, in device-independent pixels.
        var o = _webView.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
        // 96 DPI is the 100% baseline, so 144 DPI gives a factor of 1.5.
        double physicalPerDip = UnsafeNative.GetDpiForWindow(UnsafeNative.AnyScpHwnd) / 96.0;
        // Example: with the WebView origin at (10, 40), a point (100, 20) and a factor of 1.5, the
        // result is (165, 90).
        return new UnsafeNative.Point((int)Math.Round((o.X + logical.X) * physicalPerDip),
                                      (int)Math.Round((o.Y + logical.Y) * physicalPerDip));
    }

    private static void SetClipboardText(string text)
    {
        var data = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
        data.SetText(text);
        // Puts the text on the system clipboard; the Copy operation marks it as a copy rather than
        // a move.
        Clipboard.SetContent(data);
    }

    private static string? GetClipboardText()
    {
        try
        {
            var view = Clipboard.GetContent();
            if (view.Contains(StandardDataFormats.Text))
                return view.GetTextAsync().AsTask().GetAwaiter().GetResult();
        }
        catch
        {
            // 取不到就当没有。
        }
        return null;
    }
}
