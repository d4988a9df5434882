using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using ZalraDex.Components;
using ZalraDex.Reactive;
using ZalraDex.Services;
using ZalraDex.Services.Logging;
using ZalraDex.Stores;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;
using AppServices = ZalraDex.App.Services;

namespace ZalraDex.Pages.Settings;

/// <summary>
/// 事件日志页。
/// </summary>
internal sealed class EventPage : Component
{
    public override Element Render()
    {
        var (events, setEvents) = UseState(new List<EventRecord>());
        var (loading, setLoading) = UseState(false);
        var (filter, setFilter) = UseState("all");
        var (pageSize, setPageSize) = UseState(10);
        var (page, setPage) = UseState(1);

        async Task refresh()
        {
            setLoading(true);
            try
            {
                var list = await Task.Run(() => AppServices.EventLog.ReadLogs());
                setEvents(list);
            }
            catch (Exception ex)
            {
                AppServices.Log.Error(ex, "[event] 刷新事件列表失败");
            }
            finally { setLoading(false); }
        }

        void clear()
        {
            AppServices.EventLog.Clear();
            setEvents(new List<EventRecord>());
            showToast("", false);
        }

        return Memo(ctx =>
        {
            ReactiveHooks.UseTheme(ctx); // mode/Version 随主题切换重渲 memo，切主题不显示错误色
            ctx.UseEffect(() => { _ = refresh(); }, System.Array.Empty<object>());

            var filtered = filter == "all" ? events : events.Where(e => e.Type == filter).ToList();
            int totalPages = Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)pageSize));
            int currentPage = Math.Min(page, totalPages);
            var pageEvents = filtered.Skip((currentPage - 1) * pageSize).Take(pageSize).ToList();
            int idxFrom = filtered.Count == 0 ? 0 : (currentPage - 1) * pageSize + 1;
            int idxTo = Math.Min(currentPage * pageSize, filtered.Count);

            // ═══ 过滤按钮栏 ═══
            var cols = new[] { GridSize.Star(1), GridSize.Star(1), GridSize.Star(3) };
            Element chip(string label, string chipKey, int col)
            {
                bool active = filter == chipKey;
                return Border(
                        TextBlock(label).FontSize(12).SemiBold()
                            .Foreground(active ? Col.Tt("#075985") : Col.Tt("#334155"))
                            .HAlign(HorizontalAlignment.Center)
                            .VAlign(VerticalAlignment.Center))
                    .Background(active ? Col.Of("#FFFFFF") : Col.Of("#00FFFFFF"))
                    .CornerRadius(6)
                    .Padding(0, 8, 0, 8)
                    .HAlign(HorizontalAlignment.Stretch)
                    .Grid(0, col, 1, 1)
                    .AutomationName("event-filter-" + chipKey)
                    .OnPointerPressed((_, e) => { e.Handled = true; setFilter(chipKey); });
            }

            var headerRow = Grid(cols, System.Array.Empty<GridSize>(),
                headerCell("", 0), headerCell("", 1), headerCell("", 2));

            // ═══ 列表内容 ═══
            var children = new List<Element> { headerRow };
            if (filtered.Count == 0)
            {
                children.Add(Border(VStack(0,
                    VIcon.Glyph("\uE946", 36, Col.Tt("#9CA3AF")).HAlign(HorizontalAlignment.Center).Margin(0, 0, 0, 16),
                    TextBlock("暂无事件记录").FontSize(13).Foreground(Col.Tt("#6B7280"))
                        .HAlign(HorizontalAlignment.Center)))
                    .Padding(0, 32, 0, 32));
            }
            else
            {
                for (int i = 0; i < pageEvents.Count; i++)
                {
                    if (i > 0) children.Add(divider());
                    children.Add(renderRow(pageEvents[i]));
                }
            }

            // ═══ 每页条数切换 ＋ 分页导航 ═══
            var pageSizes = new[] { 5, 10, 20, 50 };
            var paginationRow =
                HStack(8,
                    VSelect.Element(new VSelectOptions(
                        pageSizes.Select(s => s.ToString()).ToArray(),
                        System.Array.IndexOf(pageSizes, pageSize),
                        i => { setPageSize(pageSizes[i]); setPage(1); },
                        28, 70, "event-page-size")
                    ).VAlign(VerticalAlignment.Center),
                    iconButton("\uE76B", enabled: currentPage > 1, onClick: () => setPage(1), doubled: true),
                    iconButton("\uE76B", enabled: currentPage > 1, onClick: () => setPage(currentPage - 1)),
                    TextBlock($"{idxFrom} - {idxTo} 条，共 {filtered.Count} 条记录").FontSize(12).Foreground(Col.Tt("#6B7280"))
                        .VAlign(VerticalAlignment.Center),
                    iconButton("\uE76C", enabled: currentPage < totalPages, onClick: () => setPage(currentPage + 1)),
                    iconButton("\uE76C", enabled: currentPage < totalPages, onClick: () => setPage(totalPages), doubled: true))
                .VAlign(VerticalAlignment.Center)
                .Margin(12, 4, 12, 8);

            // ═══ 日志路径气泡 ═══
            var logPathFlyout =
                VStack(8,
                    HStack(8,
                        VIcon.Glyph("\uE8B7", 14, Col.Tt("#0369A1")).VAlign(VerticalAlignment.Center),
                        TextBlock("日志文件位置").FontSize(13).Bold().Foreground(Col.Tt("#075985"))
                            .VAlign(VerticalAlignment.Center)),
                    Border(
                        TextBlock(AppServices.EventLog.FilePath).FontSize(12)
                            .Foreground(Col.Tt("#4B5563")).TextWrapping(TextWrapping.Wrap))
                        .Background(Col.Of("#F9FAFB"))
                        .CornerRadius(4)
                        .Padding(8, 6, 8, 6),
                    VButton.Secondary("在文件管理器中打开", openLogsDir,
                        new VButtonOptions { FontSize = 12, Height = 30 }))
                .Width(460);

            // ═══ 底部工具栏 ═══
            var toolbar = Grid(new[] { GridSize.Star(1), GridSize.Auto },
                    new[] { GridSize.Auto },
                    HStack(8,
                        VButton.Primary("刷新", () => _ = refresh(),
                            new VButtonOptions { Width = 100, Icon = "\uE72C", Loading = loading }),
                        VButton.Secondary("清空",
                            () => AppServices.Confirm.Require("确认操作", "确定要清空所有事件记录吗？", "确定", ConfirmTone.Danger, () => { clear(); return Task.CompletedTask; }),
                            new VButtonOptions { Width = 100, Icon = "\uE74D", IsEnabled = events.Count > 0 }),
                        // 路径查看（点击图标弹出气泡）
                        VButton.Ghost("\uE946", () => { }, new VButtonOptions { AutomationName = "event-log-path" })
                            .ToolTip("查看日志文件路径")
                            .WithFlyout(ContentFlyout(logPathFlyout, Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Bottom)))
                        .VAlign(VerticalAlignment.Center)
                        .Grid(0, 0, 1, 1),
                    TextBlock($"共 {filtered.Count} 条事件记录").FontSize(13).Foreground(Col.Tt("#6B7280"))
                        .HAlign(HorizontalAlignment.Right)
                        .VAlign(VerticalAlignment.Center)
                        .Grid(0, 1, 1, 1))
                .Margin(12, 0, 12, 12);

            children.Add(paginationRow);
            children.Add(toolbar);

            // ═══ 页面外框 ═══
            return VStack(8,
                // 过滤按钮 4 列等宽充满，整体宽 400
                Border(
                    Grid(new[] { GridSize.Star(1), GridSize.Star(1), GridSize.Star(1), GridSize.Star(1) }, System.Array.Empty<GridSize>(),
                        chip("全部", "all", 0),
                        chip("Edge进程", "edge", 1),
                        chip("连接流程", "flow", 2),
                        chip("接口错误", "interface_error", 3)))
                    .Background(Col.Of("#E5E7EB"))
                    .CornerRadius(8)
                    .Padding(4)
                    .Width(400)
                    .HAlign(HorizontalAlignment.Right),
                Border(VStack(0, children.ToArray()))
                    .Background(Col.Of("#FFFFFF"))
                    .BorderBrush(Col.Of("#E5E7EB"))
                    .BorderThickness(1)
                    .CornerRadius(8)
                    .HAlign(HorizontalAlignment.Stretch));
        }, new object[] { events, loading, filter, pageSize, page, ThemeService.Version });
    }

    /// <summary>每行间的分隔线。</summary>
    private static Element divider() => Border(TextBlock(""))
        .Height(1)
        .Background(Col.Of("#F3F4F6"))
        .HAlign(HorizontalAlignment.Stretch);

    private static void showToast(string text, bool isError)
    {
        if (isError)
            AppServices.Toasts.Error(text, null, 3000, false);
        else
            AppServices.Toasts.Success(text, null, 2000, false);
    }

    private static void openLogsDir()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppPaths.LogsDir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppServices.Log.Error(ex, "[event] 打开日志目录失败");
        }
    }

    private static Element headerCell(string text, int col) =>
        Border(TextBlock(text).FontSize(13).Bold().Foreground(Col.Tt("#334155")))
            .Padding(12, 10, 12, 10)
            .VAlign(VerticalAlignment.Center)
            .Grid(0, col, 1, 1);

    private static (string Bg, string Fg) chipColors(string type) => type switch
    {
        "connect" => ("#DCFCE7", "#166534"),
        "disconnect" => ("#FEF9C3", "#854D0E"),
        "error" or "edge" => ("#DBEAFE", "#1E40AF"),
        "interface_error" => ("#FEE2E2", "#991B1B"),
        "flow" => ("#E0E7FF", "#3730A3"),
        _ => ("#F3F4F6", "#1F2937"),
    };

    private static string chipLabel(string type) => type switch
    {
        "connect" => "连接",
        "disconnect" => "断开",
        "error" => "错误",
        "edge" => "Edge进程",
        "flow" => "连接流程",
        "interface_error" => "接口错误",
        _ => type,
    };

    /// <summary>单行事件。</summary>
    private static Element renderRow(EventRecord e)
    {
        var (bg, fg) = chipColors(e.Type);
        var cols = new[] { GridSize.Star(1), GridSize.Star(1), GridSize.Star(3) };
        return Grid(cols, System.Array.Empty<GridSize>(),
                Border(
                        TextBlock(e.Timestamp.ToString("yyyy-MM-dd HH:mm:ss")).FontSize(13)
                            .Foreground(Col.Tt("#6B7280")).TextWrapping(TextWrapping.Wrap))
                    .Padding(12, 10, 12, 10)
                    .VAlign(VerticalAlignment.Center)
                    .Grid(0, 0, 1, 1),
                Border(
                        TextBlock(chipLabel(e.Type)).FontSize(12).SemiBold().Foreground(Col.Tt(fg)))
                    .Background(Col.Of(bg))
                    .CornerRadius(6)
                    .Padding(8, 4, 8, 4)
                    .HAlign(HorizontalAlignment.Left)
                    .VAlign(VerticalAlignment.Center)
                    .Grid(0, 1, 1, 1),
                Border(
                        TextBlock(string.IsNullOrEmpty(e.Message) ? "--" : e.Message)
                            .FontSize(13)
                            .Foreground(Col.Tt("#4B5563")).TextWrapping(TextWrapping.Wrap))
                    .Padding(12, 10, 12, 10)
                    .VAlign(VerticalAlignment.Center)
                    .Grid(0, 2, 1, 1))
            .MinHeight(44)
            .HAlign(HorizontalAlignment.Stretch);
    }

    /// <summary>Fluent 风格图标按钮：按现代 Web UI 规范收成类似文本按钮的
    /// 低噪音控件——无持续描边（静止态背景透明、无边框），仅悬停/按下
    /// 时呈现浅色底层（ subtle fill ），靠浅灰文字色呈现"第二级"操作的弱存在感，
    /// 替代 minimalist 细描边/实心小按钮的做法。doubled=true 的双箭头样式
    /// 同样采用同一套静默底样，与单箭头保持完全一致的视觉语言。</summary>
    private static Element iconButton(string glyph, bool enabled = true, System.Action? onClick = null, bool doubled = false)
    {
        Element icon = doubled
            ? HStack(0, Icon(FontIcon(glyph, fontSize: 12)), Icon(FontIcon(glyph, fontSize: 12)))
            : Icon(FontIcon(glyph, fontSize: 12));
        return Button(icon, onClick)
            .Padding(4, 4, 4, 4)
            .MinWidth(32)
            .Height(28)
            .CornerRadius(4)
            .IsEnabled(enabled)
            .Resources(r => r
                .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                .Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9"))
                .Set("ButtonBackgroundPressed", Col.Of("#E2E8F0"))
                .Set("ButtonForeground", enabled ? Col.Tt("#334155") : Col.Tt("#CBD5E1"))
                .Set("ButtonForegroundPointerOver", Col.Tt("#334155"))
                .Set("ButtonForegroundPressed", Col.Tt("#334155"))
                .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")));
    }
}
