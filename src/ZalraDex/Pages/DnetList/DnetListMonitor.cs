/*
 * Keeps the node-list monitoring preferences in a JSON file under the app root and builds the
 * user-facing labels for the monitoring mode. Each Save method loads the whole file, changes one
 * field and writes it all back, so settings saved separately keep each other's values. Any mode
 * other than "active" counts as light, and an unreadable file falls back to defaults.
 */
using static ZalraDex.App.Services;
using ZalraDex.Services;
using ZalraDex.Services.Storage;

namespace ZalraDex.Pages.DnetList;

/// <summary>
/// 节点列表监控偏好与轻量化判定。
/// </summary>
internal static class DnetListMonitor
{
    public const string ModeActive = "active";
    public const string ModeLight = "light";
    public const int RefreshLightMs = 15000;
    public const int RefreshActiveMs = 5000;
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan BlurLightDelay = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan ClockInterval = TimeSpan.FromSeconds(5);

    private static readonly string PrefPath =
        Path.Combine(AppPaths.Root, "dnetListPreferences.json");

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so null, "Active" or any unknown value counts
    /// as light.
    /// </summary>
    public static bool IsLight(string mode)
        => !string.Equals(mode, ModeActive, StringComparison.Ordinal);

    public static string ReasonLabel(string reason)
    {
        // Known reason codes map to fixed labels and other non-blank reasons are shown trimmed.
        // For example, "  activity " maps to the "检测到操作" label, while null or blank gives "状态变化".
        return (reason ?? string.Empty).Trim() switch
        {
            "idle-timeout" => "页面空闲",
            "activity" => "检测到操作",
            "toolbar-restore" => "手动恢复",
            "empty-state-restore" => "空态恢复",
            "cleanup-runtime" => "运行资源整理",
            _ when !string.IsNullOrWhiteSpace(reason) => (reason ?? string.Empty).Trim(),
            _ => "状态变化"
        };
    }

    public static string Tooltip(string mode, string reason)
    {
        if (!IsLight(mode))
            return "当前为实时监控：保持节点刷新和监听。最近恢复原因：" + ReasonLabel(reason) + "。";
        return "当前为轻量监控：低频刷新节点列表，暂停高频延迟监听。原因：" + ReasonLabel(reason) +
               "。任意操作或点击恢复可回到实时监控。";
    }

    private static Prefs LoadPrefs()
    {
        // A missing or unreadable file, or a null result, yields an empty Prefs, so every getter
        // falls back to its default.
        try { return JsonFileStore.Load<Prefs>(PrefPath) ?? new Prefs(); }
        catch { return new Prefs(); }
    }

    private static void SavePrefs(Prefs prefs)
    {
        // Write failures are logged and swallowed, and the preference simply stays unsaved.
        try { JsonFileStore.Save(PrefPath, prefs); }
        catch (Exception ex) { Log.Error(ex, "dnetListPreferences.json 写入失败"); }
    }

    public static string LoadMode()
        => IsLight(LoadPrefs().MonitorMode) ? ModeLight : ModeActive;

    public static void SaveMode(string mode)
    {
        var prefs = LoadPrefs();
        // The mode is stored as given, and LoadMode normalizes it on read.
        prefs.MonitorMode = mode;
        SavePrefs(prefs);
    }

    public static bool LoadShowOnline() => LoadPrefs().ShowOnline ?? true;

    public static void SaveShowOnline(bool showOnline)
    {
        var prefs = LoadPrefs();
        prefs.ShowOnline = showOnline;
        SavePrefs(prefs);
    }

    public static bool LoadMonitorCollapsed() => LoadPrefs().MonitorCollapsed ?? false;

    public static void SaveMonitorCollapsed(bool collapsed)
    {
        var prefs = LoadPrefs();
        prefs.MonitorCollapsed = collapsed;
        SavePrefs(prefs);
    }

    /// <summary>
    /// The nullable fields tell "never saved" apart from a saved false, so each getter can apply
    /// its own default.
    /// </summary>
    private sealed class Prefs
    {
        public string? MonitorMode { get; set; }
        public bool? ShowOnline { get; set; }
        public bool? MonitorCollapsed { get; set; }
    }
}
