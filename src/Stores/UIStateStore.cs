/*
 * Keeps UI state that should survive page navigation: the restart overlay, the IP conflict flag,
 * Edge start and stop progress, window size, group view mode and collapsible panel states. Setters
 * for snapshot fields go through Mutate, so subscribers are notified. HomeAutoConnect and
 * SideNavCollapsed are plain properties on the store and change without notifying.
 */
using ZalraDex.Models;

namespace ZalraDex.Stores;

/// <summary>
/// 需要跨页面导航保留的 UI 状态。
/// </summary>
public sealed class UIStateSnapshot
{
    public string AppRestartMessage { get; set; } = string.Empty;
    public bool AppRestarting { get; set; } = false;
    public bool IpConflict { get; set; } = false;
    public string EdgeStartMessage { get; set; } = string.Empty;
    public bool EdgeStarting { get; set; } = false;
    public bool EdgeStartFailed { get; set; } = false;
    public string EdgeStopMessage { get; set; } = string.Empty;
    public bool EdgeStopping { get; set; } = false;
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public bool WindowMaximized { get; set; } = false;
    public GroupViewMode GroupView { get; set; }
    /// <summary>
    /// Replaced as a whole rather than edited in place; see SetCollapsibleState.
    /// </summary>
    public IReadOnlyDictionary<string, bool> CollapsibleStates { get; set; } = new Dictionary<string, bool>();
}

public sealed class UIStateStore : Store<UIStateSnapshot>
{
    public UIStateStore() : base(new UIStateSnapshot()) { }

    public UIStateSnapshot Current => State;

    // ----- 应用重启蒙层 -----

    public void SetAppRestarting(bool restarting, string message = "")
    {
        Mutate(s =>
        {
            s.AppRestarting = restarting;
            s.AppRestartMessage = message;
        });
    }

    public void ClearAppRestarting()
    {
        Mutate(s =>
        {
            s.AppRestarting = false;
            s.AppRestartMessage = string.Empty;
        });
    }

    // ----- IP 冲突 -----

    public void SetIpConflict(bool conflict)
    {
        Mutate(s => s.IpConflict = conflict);
    }

    // ----- Edge 启动 -----

    public void SetEdgeStarting(bool starting, string message = "")
    {
        Mutate(s =>
        {
            s.EdgeStarting = starting;
            // 进入 starting 状态时，清除旧的失败状态
            if (starting)
            {
                s.EdgeStartFailed = false;
            }
            // The message is overwritten even when starting is false, so omitting it clears the
            // text.
            s.EdgeStartMessage = message;
        });
    }

    public void ClearEdgeStarting()
    {
        Mutate(s =>
        {
            s.EdgeStarting = false;
            s.EdgeStartFailed = false;
            s.EdgeStartMessage = string.Empty;
        });
    }

    /// <summary>启动失败：进入失败状态。</summary>
    public void SetEdgeStartFailed(string message)
    {
        Mutate(s =>
        {
            // Failure ends the starting phase, so after this call starting and failed are not both
            // true, and the message holds the failure text.
            s.EdgeStarting = false;
            s.EdgeStartFailed = true;
            s.EdgeStartMessage = message;
        });
    }

    // ----- Edge 关闭 -----

    public void SetEdgeStopping(bool stopping, string message = "")
    {
        Mutate(s =>
        {
            s.EdgeStopping = stopping;
            s.EdgeStopMessage = message;
        });
    }

    // ----- 折叠状态 -----

    public bool GetCollapsibleState(string key, bool defaultValue)
    {
        // A key that was never set falls back to the caller's default rather than to false.
        if (State.CollapsibleStates.TryGetValue(key, out var v))
            return v;
        return defaultValue;
    }

    /// <summary>窗口状态跨页保留：width/height 常态尺寸 + maximized 标志。</summary>
    public void SetWindowSize(double width, double height, bool maximized)
    {
        Mutate(s =>
        {
            // All three fields change in one Mutate, so subscribers get a single notification.
            s.WindowWidth = width;
            s.WindowHeight = height;
            s.WindowMaximized = maximized;
        });
    }

    public void SetCollapsibleState(string key, bool value)
    {
        Mutate(s =>
        {
            // Copies the dictionary and swaps in the copy, so a reader holding the previous
            // dictionary does not see this change.
            var dict = new Dictionary<string, bool>(s.CollapsibleStates);
            dict[key] = value;
            s.CollapsibleStates = dict;
        });
    }

    /// <summary>登录成功后 Home 自动连接标记（纯 setter，不触发通知）。</summary>
    public bool HomeAutoConnect { get; private set; }

    /// <summary>
    /// Only a flag: nothing in this store reads or clears it on its own.
    /// </summary>
    public void MarkHomeAutoConnect() => HomeAutoConnect = true;
    public void ClearHomeAutoConnect() => HomeAutoConnect = false;

    /// <summary>侧边导航折叠状态：true = 折叠 56px，false = 展开 270px。
    /// 纯 setter，不触发通知、不写盘。</summary>
    public bool SideNavCollapsed { get; private set; }

    /// <summary>
    /// Collapsed gives 56, expanded gives 270. It is derived, and SetSideNavCollapsed sends no
    /// notification, so readers must query it again.
    /// </summary>
    public double SideNavWidth => SideNavCollapsed ? 56 : 270;

    public void SetSideNavCollapsed(bool collapsed) => SideNavCollapsed = collapsed;

    public void SetGroupView(GroupViewMode mode)
    {
        Mutate(s => s.GroupView = mode);
    }
}
