/*
 * Builds the display elements of a network monitor panel. It has expanded cards for link latency
 * and connected time, total traffic and a speed chart, a collapsed one-line summary bar, and a
 * header overlay shown while expanded. The caller passes in every value: a latency string,
 * preformatted duration and traffic texts, byte totals and speed samples. The latency string is
 * parsed only to choose colors and online or offline visuals. Every member is static and keeps no
 * state between calls. The bar and the overlay both call a caller-supplied toggle action when
 * pressed, so the caller owns the expanded or collapsed state.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Windows.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.DnetList;

/// <summary>
/// 纯展示层：监控卡片以及折叠态状态栏。
/// 全部为静态函数，无状态。
/// </summary>
internal static class DnetMonitorCards
{
    // ── 语义色（Tailwind 色阶）──
    const string Yellow500 = "#EAB308";
    /// <summary>
    /// These semantic colors are fixed hex strings used as they are, while the properties below
    /// pass their hex values through Col helpers.
    /// </summary>
    const string Red500 = "#EF4444";
    const string Green500 = "#22C55E";
    const string Green400 = "#4ADE80";

    // ── 主题感知色阶（跟随暗/亮主题）──
    // sky-800 主色文本
    static string Sky800 => Col.Tt("#075985");
    // sky-100 浅描边
    static string Sky100 => Col.Of("#E0F2FE");
    // 暗灰文本
    static string Gray400 => Col.Tt("#9CA3AF");
    // 中灰文本
    static string Gray500 => Col.Tt("#6B7280");

    // ── 标签色 ──
    // 次级标签
    static string TagSecBg => Col.Of("#F1F5F9");
    // 信息标签（TX）
    static string TagInfoBg => Col.Of("#E0F2FE");
    /// <summary>
    /// The TX tag in CollapsedBar uses these foreground and background colors.
    /// </summary>
    static string TagInfoFg => Col.Tt("#0369A1");
    // 成功标签（RX）
    static string TagSuccessBg => Col.Of("#DCFCE7");
    /// <summary>
    /// The RX tag in CollapsedBar uses these foreground and background colors.
    /// </summary>
    static string TagSuccessFg => Col.Tt("#15803D");

    // ── 通用边色 ──
    static string Line200 => Col.Of("#E2E8F0");

    // ── 折叠态主按钮 / 副按钮配色 ──
    // slate-900
    static string Slate900 => Col.Tt("#0F172A");
    // slate-500
    static string Slate500 => Col.Tt("#64748B");
    // sky-50
    static string Sky50 => Col.Of("#F0F9FF");
    // sky-200
    static string Sky200 => Col.Of("#BAE6FD");
    // 主按钮 sky-700
    static string Sky700Btn => Col.Of("#0369A1");
    // sky-900
    static string Sky900 => Col.Tt("#0C4A6E");
    // 半透明灰（#806B7280 = 50% 透明的 gray-500）
    static string Gray500Half => Col.Of("#806B7280");

    // 延迟语义色：<50=主色 <150=黄 ≥150=红
    internal static string LatencyColor(string sn) =>
        string.IsNullOrWhiteSpace(sn) || sn == "--" || !double.TryParse(sn, out var ms)
            ? Gray400 : ms < 50 ? Sky800 : ms < 150 ? Yellow500 : Red500;

    // 连接时长：超过 99 天直接封顶显示 99:23:59:59。
    internal static string FormatDuration(DateTime? start, DateTime now)
    {
        // With no start time, the result is all zeros rather than a time since some default date.
        if (start == null) return "00:00:00:00";
        // The cast truncates fractional seconds, and Math.Max turns a start time later than now
        // into zero instead of a negative duration.
        var seconds = Math.Max(0, (int)(now - start.Value).TotalSeconds);
        // 8639999 is 100 days of 86400 seconds minus one, so this cap is the largest value whose
        // day field still fits the two digits of D2.
        if (seconds > 8639999) return "99:23:59:59";
        // For example, 90061 seconds gives 1 day, 1 hour, 1 minute and 1 second, formatted as
        // "01:01:01:01".
        var days = seconds / 86400;
        var hours = seconds % 86400 / 3600;
        var minutes = seconds % 3600 / 60;
        var secs = seconds % 60;
        return $"{days:D2}:{hours:D2}:{minutes:D2}:{secs:D2}";
    }

    /// <summary>
    /// Expects six hex digits (RRGGBB) or eight (AARRGGBB) after an optional '#', and six digits
    /// get full opacity.
    /// </summary>
    static Color FromHex(string hex)
    {
        var h = hex.TrimStart('#');
        byte a = 255;
        // With eight digits the first pair is alpha; for example "#806B7280" gives A=0x80 and
        // leaves "6B7280" for the RGB bytes.
        if (h.Length == 8) { a = Convert.ToByte(h[..2], 16); h = h[2..]; }
        return new Color
        {
            A = a,
            R = Convert.ToByte(h[..2], 16),
            G = Convert.ToByte(h[2..4], 16),
            B = Convert.ToByte(h[4..6], 16),
        };
    }

    /// <summary>
    /// Each call builds a new brush from a hex string in the format FromHex accepts.
    /// </summary>
    static SolidColorBrush Solid(string hex) => new(FromHex(hex));

    // 卡片：白底、细灰边、8px 圆角、8px 内距。
    static Element Card(Element header, Element content) =>
        Factories.Border(Factories.VStack(8, header, content))
            .Background(Col.Of("#FFFFFF")).BorderBrush(Col.Of("#E5E7EB")).BorderThickness(1)
            .CornerRadius(8).Padding(8);

    // 卡片标题：左侧标题，右侧可选附注。
    static Element CardHeader(string text, string? trailing = null) =>
        Factories.Border(Factories.Grid([GridSize.Star(1), GridSize.Auto], [],
            Factories.TextBlock(text).FontSize(13).Foreground(Solid(Sky800)).VAlign(VerticalAlignment.Center)
                .Grid(0, 0, 1, 1),
            trailing is null
                ? Factories.Empty().Grid(0, 1, 1, 1)
                : Factories.TextBlock(trailing).FontSize(13).Foreground(Solid(Sky800)).VAlign(VerticalAlignment.Center)
                    .Grid(0, 1, 1, 1))).Background(Solid(TagSecBg))
            .CornerRadius(4).Height(28).Padding(12, 0, 12, 0);

    // ──────── 展开态卡片 ────────

    internal static Element LinkStateCard(string sn, string durationText)
    {
        // Any non-blank value other than "--" counts as online, even when it does not parse as a
        // number; LatencyColor then returns gray for it.
        var online = !string.IsNullOrWhiteSpace(sn) && sn != "--";
        var color = LatencyColor(sn);
        Element latency = !online
            // 离线 → 灰色 "--"。
            ? Factories.TextBlock("--").FontSize(18).FontWeight(FontWeights.Bold).Foreground(Solid(Gray400))
            // 在线：图标 + 延迟值 + 单位。
            : Factories.HStack(8,
                    VIcon.Svg("streamline-color--graph-bar-increase-flat", 18, Col.Tt("#9333EA")).VAlign(VerticalAlignment.Center),
                    Factories.TextBlock(sn).FontSize(18).FontWeight(FontWeights.Bold).Foreground(Solid(color)).VAlign(VerticalAlignment.Center),
                    Factories.TextBlock(" ms").FontSize(18).FontWeight(FontWeights.Bold).Foreground(Solid(Sky800)).VAlign(VerticalAlignment.Center))
                .VAlign(VerticalAlignment.Center);

        // The header is followed by two label-over-value blocks: average latency, then connected
        // time next to an hourglass icon.
        return Card(CardHeader(I18n.T("dnetList.linkStatus")),
            Factories.VStack(14,
                Factories.VStack(2,
                    Factories.TextBlock(I18n.T("linkState.avgLatency")).FontSize(12).Foreground(Solid(Sky800)),
                    latency),
                Factories.VStack(2,
                    Factories.TextBlock(I18n.T("linkState.connectedTime")).FontSize(12).Foreground(Solid(Sky800)),
                    Factories.HStack(8,
                            VIcon.Svg("streamline-flex-color--hourglass-flat", 18, Col.Tt("#0369A1")).VAlign(VerticalAlignment.Center),
                            Factories.TextBlock(durationText).FontSize(18).FontWeight(FontWeights.Bold).Foreground(Solid(Sky800)).VAlign(VerticalAlignment.Center)))
                    .VAlign(VerticalAlignment.Center)).Padding(12, 6, 12, 8));
    }

    /// <summary>
    /// Both totals are formatted by DnetListRows.FormatBytes and shown as sent and received blocks
    /// with upload and download icons.
    /// </summary>
    internal static Element TrafficCard(double bytesTx, double bytesRx) => Card(
        CardHeader(I18n.T("dnetList.totalPackets")),
        Factories.VStack(14,
            Factories.VStack(2,
                Factories.TextBlock(I18n.T("dnetList.sent")).FontSize(12).Foreground(Solid(Sky800)),
                Factories.HStack(8,
                        VIcon.Svg("streamline-sharp-color--upload-computer-flat", 20, Col.Tt("#0369A1")).VAlign(VerticalAlignment.Center),
                        Factories.TextBlock(DnetListRows.FormatBytes(bytesTx)).FontSize(18).FontWeight(FontWeights.Bold).Foreground(Solid(Sky800)).VAlign(VerticalAlignment.Center))),
            Factories.VStack(2,
                Factories.TextBlock(I18n.T("dnetList.received")).FontSize(12).Foreground(Solid(Sky800)),
                Factories.HStack(8,
                        VIcon.Svg("streamline-color--download-computer-flat", 20, Col.Tt("#0369A1")).VAlign(VerticalAlignment.Center),
                        Factories.TextBlock(DnetListRows.FormatBytes(bytesRx)).FontSize(18).FontWeight(FontWeights.Bold).Foreground(Solid(Sky800)).VAlign(VerticalAlignment.Center)))).Padding(16, 8, 16, 12));

    /// <summary>
    /// The chart receives only the most recent 10 samples.
    /// </summary>
    internal static Element SpeedCard(IReadOnlyList<double> samples) => Card(
        CardHeader(I18n.T("dnetList.networkSpeed"), trailing: I18n.T("dnetList.kbps")),
        SpeedChart(TakeLast(samples, 10)));

    // 网络速度图：细灰网格 + 折线 + 下方渐变区域。
    static Element SpeedChart(IReadOnlyList<double> values)
    {
        // max starts at 1.0, so an empty or all-zero series never divides by zero and the axis top
        // is at least 1.
        var n = values.Count;
        var max = 1.0;
        foreach (var v in values) max = Math.Max(max, v);
        var points = new (double X, double Y)[n];
        for (int i = 0; i < n; i++)
        {
            // X positions spread evenly from 4 to 436; with n=10 the step is 48. Math.Max(1, n -
            // 1) keeps a single sample at x=4 instead of dividing by zero.
            points[i].X = 4 + i * (432.0 / Math.Max(1, n - 1));
            // Y maps value 0 to 110 and max to 10; for example, max 200 and value 50 give 10 +
            // 0.75 * 100 = 85.
            points[i].Y = 10 + (1 - values[i] / max) * 100;
        }

        var line = new StringBuilder();
        if (n > 0)
        {
            // The path starts with a move to the first point, so a single sample yields only this
            // move and no visible line.
            line.Append($"M {F(points[0].X)},{F(points[0].Y)}");
            for (int i = 0; i < n - 1; i++)
            {
                // Each segment is a Catmull-Rom spline written as a cubic Bezier. Neighbors before
                // the first point and after the last are clamped to the end points, so the curve
                // still begins and ends exactly on the data.
                var p0 = points[Math.Max(i - 1, 0)];
                var p1 = points[i];
                var p2 = points[i + 1];
                var p3 = points[Math.Min(i + 2, n - 1)];
                // The control points are p1 + (p2 - p0) / 6 and p2 - (p3 - p1) / 6, and the
                // segment ends at p2.
                line.Append($" C {F(p1.X + (p2.X - p0.X) / 6)},{F(p1.Y + (p2.Y - p0.Y) / 6)} {F(p2.X - (p3.X - p1.X) / 6)},{F(p2.Y - (p3.Y - p1.Y) / 6)} {F(p2.X)},{F(p2.Y)}");
            }
        }
        var lineData = line.ToString();
        // 110 is the Y that a value of 0 maps to, so the filled area reaches down to the zero
        // line.
        var baseline = 110.0;
        // The area reuses the curve, drops to the baseline under the last point, runs back under
        // the first point and closes.
        var area = n > 0 ? $"{lineData} L {F(points[^1].X)},{F(baseline)} L {F(points[0].X)},{F(baseline)} Z" : string.Empty;
        // Relative mapping with a start of (0,0) and an end of (0,1) makes the gradient run top to
        // bottom over the area's own bounding box, whatever its height.
        var fill = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.RelativeToBoundingBox,
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(0, 1),
        };
        // 渐变：#075985 不透明度 0.55 → #679BB9 不透明度 0.15 → 透明。
        fill.GradientStops.Add(new GradientStop { Color = FromHex(Col.Of("#8C075985")), Offset = 0 });
        fill.GradientStops.Add(new GradientStop { Color = FromHex(Col.Of("#26679BB9")), Offset = .5 });
        fill.GradientStops.Add(new GradientStop { Color = FromHex(Col.Of("#00000000")), Offset = 1 });

        // 顺序：渐变区 → 折线 → 数据点。
        var chartItems = new List<Element>();
        // With no samples, the chart shows only the axis labels and gridlines.
        if (n > 0)
        {
            // The area is added first, then the line and then the dots, so later items paint over
            // earlier ones. The 440×120 size covers the coordinate range used above.
            chartItems.Add(new PathElement { PathDataString = area, Fill = fill }
                .Width(440).Height(120).HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Top).Grid(0, 1, 6));
            chartItems.Add(new PathElement
            {
                PathDataString = lineData,
                Stroke = Solid(Sky800),
                StrokeThickness = 1,
                StrokeLineJoin = PenLineJoin.Round,
            }.Width(440).Height(120).HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Top).Grid(0, 1, 6));
            // The margin offsets each 4×4 dot by half its size so that its center sits on the data
            // point.
            foreach (var point in points)
                chartItems.Add(EllipseElement.Ellipse(Solid(Sky800), Solid(Sky800), 1).Width(4).Height(4).HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Top)
                    .Margin(point.X - 2, point.Y - 2, 0, 0).Grid(0, 1, 6));
        }

        // Six axis labels run from max down to 0 in fifths; max 250 gives 250, 200, 150, 100, 50
        // and 0.
        var labels = new List<Element>();
        for (int i = 0; i <= 5; i++)
        {
            var value = max * (1 - i / 5.0);
            // Values of 100 or more show no decimals and smaller ones show at most one, so max 12
            // gives 12, 9.6, 7.2, 4.8, 2.4 and 0.
            labels.Add(Factories.TextBlock(value >= 100 ? value.ToString("0", CultureInfo.InvariantCulture) : value.ToString("0.#", CultureInfo.InvariantCulture))
                .FontSize(11).Foreground(Col.Tt("#666666")).Width(28).Margin(0, 0, 4, 0).HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Center).Grid(i, 0));
            // Each row gets a one-pixel horizontal gridline centered vertically in the chart
            // column.
            labels.Add(Factories.Border(Factories.Empty()).Height(1).Background(Col.Of("#E5E5E5")).VAlign(VerticalAlignment.Center).Grid(i, 1));
        }

        // A height of 120 split into six equal rows puts the row centers at 10, 30, ..., 110, so
        // the top gridline matches the Y of max and the bottom one matches zero. Labels come
        // before chart items so the curve paints above the gridlines.
        return Factories.Grid([GridSize.Auto, GridSize.Star(1)], [GridSize.Star(1), GridSize.Star(1), GridSize.Star(1), GridSize.Star(1), GridSize.Star(1), GridSize.Star(1)], [.. labels.Concat(chartItems)])
            .Width(472).Height(120);
    }

    // ──────── 折叠态状态摘要卡片 ────────

    internal static Element CollapsedBar(string sn, string durationText, string txText, string rxText, Action toggle)
    {
        // This uses the same online test as LinkStateCard, so a non-numeric value shows as online
        // with gray latency colors.
        var online = !string.IsNullOrWhiteSpace(sn) && sn != "--";
        // The first color tints the latency icon and the second tints the latency text.
        var (ledColor, pingColor) = LatencyMeta(sn);

        // When online the dot is the animated PingDot component; when offline it is a static
        // semi-transparent gray ellipse of the same size and margin.
        Element ledDot = online
            ? Factories.Component<PingDot, PingDotProps>(new PingDotProps(8, Green400, Green500, 0.75, 0, 1000, 1, 2, 1, 0, null))
                .Margin(8, 0, 8, 0)
            : EllipseElement.Ellipse(Solid(Gray500Half)).Width(8).Height(8).Margin(8, 0, 8, 0); // 离线：50% 透明灰

        var ledLabel = online ? "SN Online" : "SN Offline";
        var ledLabelColor = online ? Sky800 : Gray500;

        // The left star column holds the status items separated by dividers, and the auto-sized
        // right column holds the expand button.
        var bar = Factories.Grid([GridSize.Star(1), GridSize.Auto], [],
            Factories.HStack(8,
                    Factories.HStack(0, ledDot, Factories.TextBlock(ledLabel).FontSize(14).Foreground(Solid(ledLabelColor)).VAlign(VerticalAlignment.Center)),
                    Divider(),
                    Factories.HStack(8,
                        Factories.TextBlock("\uE9D2").FontSize(18).FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").Foreground(Solid(ledColor)).VAlign(VerticalAlignment.Center),
                        Factories.TextBlock($"{(online ? sn : "--")}ms").FontSize(14).Foreground(Solid(pingColor)).VAlign(VerticalAlignment.Center)),
                    Divider(),
                    Factories.HStack(8,
                        Factories.TextBlock("\uE823").FontSize(18).FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").Foreground(Solid(Sky800)).VAlign(VerticalAlignment.Center),
                        Factories.TextBlock(durationText).FontSize(14).Foreground(Solid(Sky800)).VAlign(VerticalAlignment.Center)),
                    Divider(),
                    MiniTag("\uE74A", txText, TagInfoBg, TagInfoFg),
                    MiniTag("\uE70D", rxText, TagSuccessBg, TagSuccessFg))
                .VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
            (Factories.Border(
                Factories.HStack(6,
                    Factories.TextBlock("展开详情").FontSize(12).FontWeight(FontWeights.SemiBold).Foreground(Solid(Sky800)).VAlign(VerticalAlignment.Center),
                    Factories.TextBlock("\uE70E").FontSize(16).FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").Foreground(Solid(Sky800)).VAlign(VerticalAlignment.Center)))
                .Background(Solid(Sky50))
                .CornerRadius(6)
                .BorderBrush(Solid(Sky100))
                .BorderThickness(1)
                .Padding(8, 4, 8, 4)
                .VAlign(VerticalAlignment.Center)).Grid(0, 1, 1, 1));

        // Setting Handled stops the press from bubbling to parent handlers before toggle runs, so
        // the whole bar acts as one toggle target.
        return Factories.Border(bar)
            .Background(Col.Of("#FFFFFF"))
            .BorderBrush(Solid(Sky100))
            .BorderThickness(1)
            .CornerRadius(8)
            .Padding(12, 10, 12, 10)
            .OnPointerPressed((_, e) => { e.Handled = true; toggle(); });
    }

    // 展开态顶部覆盖栏：点击整栏收起面板。
    internal static Element ExpandedOverlay(Action toggle)
    {
        // Uses the same two-column layout as the collapsed bar, with a title block on the left and
        // a collapse button on the right.
        var overlay = Factories.Grid([GridSize.Star(1), GridSize.Auto], [],
            Factories.HStack(8,
                    Factories.Border(
                            Factories.TextBlock("\uE9D2").FontSize(18).FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                                .Foreground(Solid(Sky800)).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                        .Width(28).Height(28).CornerRadius(6).Background(Solid(Sky100)).VAlign(VerticalAlignment.Center),
                    Factories.VStack(0,
                        Factories.TextBlock("网络状态详情").FontSize(14).FontWeight(FontWeights.SemiBold).Foreground(Solid(Sky900)),
                        Factories.TextBlock("点击此栏可收起面板").FontSize(11).Foreground(Solid(Slate500))).VAlign(VerticalAlignment.Center))
                .VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
            (Factories.Border(
                Factories.HStack(6,
                    Factories.TextBlock("收起面板").FontSize(12).FontWeight(FontWeights.SemiBold).Foreground(Solid("#FFFFFF")).VAlign(VerticalAlignment.Center),
                    Factories.TextBlock("\uE70D").FontSize(16).FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").Foreground(Solid("#FFFFFF")).VAlign(VerticalAlignment.Center)))
                .Background(Solid(Sky700Btn))
                .CornerRadius(6)
                .BorderBrush(Solid(Sky200))
                .BorderThickness(1)
                .Padding(8, 4, 8, 4)
                .VAlign(VerticalAlignment.Center)).Grid(0, 1, 1, 1));
        // Top alignment keeps the overlay at the top of its parent. Like the collapsed bar, it
        // marks the press handled before calling toggle.
        return Factories.Border(overlay)
            .Background(Col.Of("#F2FFFFFF"))
            .BorderBrush(Col.Of("#CCE0F2FE"))
            .BorderThickness(1)
            .CornerRadius(8)
            .Padding(12, 10, 12, 10)
            .VAlign(VerticalAlignment.Top)
            .OnPointerPressed((_, e) => { e.Handled = true; toggle(); });
    }

    /// <summary>
    /// Renders a glyph from the Segoe icon fonts plus a value, both in the foreground color, on a
    /// rounded tag background.
    /// </summary>
    static Element MiniTag(string glyph, string value, string bg, string fg) =>
        Factories.Border(
                Factories.HStack(4,
                    Factories.TextBlock(glyph).FontSize(12).FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").Foreground(Solid(fg)).VAlign(VerticalAlignment.Center),
                    Factories.TextBlock(value).FontSize(12).Foreground(Solid(fg)).VAlign(VerticalAlignment.Center)))
            .Background(Solid(bg)).CornerRadius(4).Padding(8, 3, 8, 3);

    /// <summary>
    /// Draws a 1×24 vertical line that separates the items of the collapsed bar.
    /// </summary>
    static Element Divider() =>
        Factories.Border(Factories.Empty()).Width(1).Height(24).Background(Solid(Line200));

    // 延迟 → 图标色 / 延迟文字色
    static (string Dot, string Ping) LatencyMeta(string sn) =>
        string.IsNullOrWhiteSpace(sn) || sn == "--" || !double.TryParse(sn, out var ms)
            ? (Gray500, Gray500)
            : ms < 50 ? (Green500, "#16A34A") : ms < 150 ? (Yellow500, "#CA8A04") : (Red500, "#DC2626");

    /// <summary>
    /// Returns the list itself when it is already short enough; otherwise it copies the tail, so 25
    /// samples with count 10 skip the first 15.
    /// </summary>
    static IReadOnlyList<double> TakeLast(IReadOnlyList<double> source, int count) =>
        source.Count <= count ? source : source.Skip(source.Count - count).ToArray();

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator, because the path syntax uses ','
    /// between coordinates; at most two decimals are kept, so 52.3333 becomes "52.33".
    /// </summary>
    static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
