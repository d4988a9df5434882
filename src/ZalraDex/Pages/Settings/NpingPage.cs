/*
 * Renders a settings panel for three Nping options (a packet count, an interval and a view type)
 * and persists them to a JSON file under the app root. The three values are read from that file to
 * seed component state. Each later change to any of them triggers an effect that writes all three
 * back together and shows a success toast. Numbers are edited through text inputs with a reset
 * button, and the view type is picked from four clickable cards.
 */
using System.IO;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Reactive;
using ZalraDex.Services;
using ZalraDex.Services.Storage;
using ZalraDex.Theming;
using I18n = ZalraDex.Localization.I18n;
using Layout = Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.Settings;

/// <summary>Nping 配置：包数 / 间隔 / 显示类型，以独立 config 落盘。</summary>
internal sealed class NpingPage : Component
{
    public override Element Render()
    {
        // The tick value itself is never read. Setting it to ThemeService.Version on each Changed
        // event is what makes the page re-render with new theme colors, and the returned cleanup
        // unsubscribes the handler.
        var (_, setThemeTick) = UseState(0);
        UseEffect(() =>
        {
            Action onThemeChanged = () => setThemeTick(ThemeService.Version);
            ThemeService.Changed += onThemeChanged;
            return () => ThemeService.Changed -= onThemeChanged;
        });

        // Load() is evaluated in each of these three argument expressions on every render, so the
        // config file is read three times per render.
        var (count, setCount) = UseState(Load().Count);
        var (interval, setInterval) = UseState(Load().Interval);
        var (viewType, setViewType) = UseState(Load().ViewType);

        // 跳过首次挂载，避免初始化时触发保存
        UseEffect(() =>
        {
            // _skipFirstSave is a plain field, not state, so clearing it causes no re-render. The
            // first run only clears it, and every later run, triggered by a change to count,
            // interval or viewType, saves all three fields at once.
            if (_skipFirstSave) { _skipFirstSave = false; return () => { }; }
            JsonFileStore.Save(ConfigPath, new NpingConfig { Count = count, Interval = interval, ViewType = viewType });
            App.Services.Toasts.Success(I18n.T("nping.saved"), I18n.T("nping.autoSaved"), 2000);
            return () => { };
        }, count, interval, viewType);

        // Text that fails int.TryParse is ignored, so typing "12a" leaves the stored value
        // unchanged, while any parsable integer, including a negative one, is accepted as is. The
        // ghost button sets the field to resetValue, which is 65535 for count and 0 for interval.
        Element NumberRow(string label, int value, Action<int> set, int resetValue, string automation) => SettingsUi.Row(
            I18n.T(label),
            Layout.HStack(8,
                VInput.Element(new VInputOptions(
                    value.ToString(),
                    t => { if (int.TryParse(t, out var n)) set(n); },
                    string.Empty,
                    null,
                    automation,
                    32,
                    14,
                    38,
                    0,
                    12,
                    false,
                    false)).Width(140),
                VButton.Ghost("\uE72C", () => set(resetValue),
                    new VButtonOptions { AutomationName = automation + "-reset" })));

        var count_px = setCount;
        var interval_px = setInterval;
        var viewType_px = setViewType;

        // Because this is a static local function, it captures nothing and receives the selection
        // and setter as arguments. The key picks the localized caption. The value is what gets
        // stored, and comparing it with selected chooses the highlighted border and background.
        // The pointer handler marks the event handled before setting the value.
        static Element ViewCard(string key, string icon, string value, string selected, Action<string> set)
        {
            var sel = selected == value;
            return Layout.VStack(8,
                Layout.Border(
                    VIcon.Svg(icon, 28, Col.Tt("#7FB3D3"))
                        .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                        .Width(92).Height(60)
                        .Background(Col.Of("#F4FAFE"))
                        .BorderBrush(Col.Of("#E5E7EB")).BorderThickness(1).CornerRadius(8),
                Layout.TextBlock(I18n.T($"nping.viewTypes.{key}"))
                    .FontSize(12)
                    .SemiBold()
                    .Foreground(Col.Tt("#0C4A6E"))
                    .HAlign(HorizontalAlignment.Center))
                .Padding(8d)
                .Background(sel ? Col.Of("#F0F9FF") : Col.Of("#FFFFFF"))
                .BorderBrush(sel ? Col.Of("#075985") : Col.Of("#00000000"))
                .BorderThickness(2)
                .CornerRadius(10)
                .OnPointerPressed((_, e) => { e.Handled = true; set(value); })
                .AutomationName($"nping-view-{value}");
        }

        // Each card passes the same string as key and value, so the stored viewType is one of
        // graph, table, point or sparkline. A loaded value matching none of them leaves every card
        // unselected.
        return Layout.VStack(10,
            NumberRow("nping.countSetting", count, count_px, 65535, "nping-count"),
            NumberRow("nping.intervalSetting", interval, interval_px, 0, "nping-interval"),
            SettingsUi.RowStacked(
                I18n.T("nping.viewType"),
                Layout.HStack(10,
                    ViewCard("graph", "material-symbols--table-chart-view", "graph", viewType, viewType_px),
                    ViewCard("table", "material-symbols--table-outline", "table", viewType, viewType_px),
                    ViewCard("point", "akar-icons--dot-grid", "point", viewType, viewType_px),
                    ViewCard("sparkline", "mingcute--chart-bar-fill", "sparkline", viewType, viewType_px)
                )
                .HAlign(HorizontalAlignment.Left)
                .VAlign(VerticalAlignment.Center)
            )
        ).Margin(0, 8, 0, 16);
    }

    /// <summary>
    /// Nothing in the class sets this back to true once the save effect has cleared it.
    /// </summary>
    private bool _skipFirstSave = true;

    /// <summary>
    /// Returns a fresh default NpingConfig when the store yields null, so callers always get an
    /// object to read Count, Interval and ViewType from.
    /// </summary>
    private static NpingConfig Load()
        => JsonFileStore.Load<NpingConfig>(ConfigPath) ?? new NpingConfig();

    /// <summary>
    /// Load and the save effect share this path, so changing the file name would stop earlier saved
    /// settings from being read.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine(AppPaths.Root, "nping-config.json");
}
