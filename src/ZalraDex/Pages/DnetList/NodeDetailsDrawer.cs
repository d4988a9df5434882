/*
 * Builds a fixed-width details card for one node, taken from the props' current node, with a
 * header, a block of icon rows and three switchable tabs. Missing values are shown as "--". Render
 * re-reads theme-dependent colors on every pass and subscribes to ThemeService so that a theme
 * change forces a new pass. The static helpers build the rows and chips. NodeDiagIpRow wires an
 * optional copy button to CopyNodeText, which writes to the clipboard and reports the result
 * through the app's toast and log services.
 */
using System;
using System.Linq;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.DnetList;

/// <summary>Right-side node details card.</summary>
internal sealed class NodeDetailsDrawer
    : Microsoft.UI.Reactor.Core.Component<NodeDetailsDrawerProps>
{
    /// <summary>
    /// These colors are expression-bodied properties, so Col.Tt is called again on each render,
    /// which lets them follow a theme change.
    /// </summary>
    private static string Sky800   => Theming.Col.Tt("#075985");

    // text-slate-500 (#64748B) / text-slate-900 (#0F172A).
    private static string Slate500 => Theming.Col.Tt("#64748B");
    private static string Slate900 => Theming.Col.Tt("#0F172A");

    public override Element Render()
    {
        // ── rebuild when ThemeService ticks ──
        var (_, setThemeTick) = UseState(0);
        // Subscribes to ThemeService.Changed and returns the matching unsubscribe as cleanup.
        // Setting the state to the service's Version changes state, so the card re-renders with
        // fresh colors.
        UseEffect(() =>
        {
            Theming.ThemeService.Changed += OnThemeChanged;
            return () => Theming.ThemeService.Changed -= OnThemeChanged;

            void OnThemeChanged() => setThemeTick(Theming.ThemeService.Version);
        });

        // Selected tab index: 0 is path, 1 is billing and 2 is more. The switch further down sends
        // any other value to the path tab.
        var (tab, setTab) = UseState(0);
        var n = Props.Current;
        var ip = DnetListRows.ParseIpData(n.Ipdata);
        // Joins only the non-empty parts of Info1..Info3 with spaces. If ParseIpData returns null
        // the text is "--", but if every part is empty the result is an empty string.
        var locStr = ip is null ? "--" : string.Join(' ', new[] { ip.Info1, ip.Info2, ip.Info3 }.Where(x => !string.IsNullOrEmpty(x)));
        var ispStr = ip?.Isp ?? "--";
        var ipStr  = ip?.Ip  ?? "--";
        // Takes IpAddress first, then Ip, then "--", and always appends ":0". The copy text for
        // this row uses the bare IpAddress when it is set.
        var brivivioStr = (n.IpAddress ?? n.Ip ?? "--") + ":0";
        var hasSock = !string.IsNullOrEmpty(n.Sockaddr);
        // A missing Sockaddr sets hasSock to false and shows the UDP chip as "--". A non-empty
        // Sockaddr shows "OK" and also fills the real-IP row.
        var realIp  = string.IsNullOrEmpty(n.Sockaddr) ? "--" : n.Sockaddr;
        var macStr  = n.EffectiveMac ?? "--";
        var lastOnline = RelativeTime(n.HeartTime);

        // ── top rows ──
        var row = (string glyph, string color, string label, Element value, bool copy = false, string? copyText = null) =>
            NodeDiagIpRow(glyph, color, label, value, copy, copyText);

        // Each row with a true copy flag passes its own copy text. The rows without one get no
        // copy button.
        var topRows = VStack(0,
            row("\uE81D", Sky800, I18n.T("dnetList.locationCol"), FgSlate(locStr)),
            row("\uE774", "#7C3AED", I18n.T("nodeDetail.isp"),     FgSlate(ispStr)),
            row("\uE9F9", "#0EA5E9", I18n.T("nodeDetail.wanIp"),   FgSlate(ipStr, semi: true), true, ipStr),
            row("\uE968", Sky800,  "BRIVIVIO IP", FgSlate(brivivioStr, semi: true), true, n.IpAddress ?? brivivioStr),
            row("\uE774", "#16A34A", "UDP" + I18n.T("nodeDetail.port"),
               hasSock ? Chip("OK", "#DCFCE7", "#15803D") : Chip("--", "#F1F5F9", Slate500)),
            row("\uE945", "#0EA5E9", I18n.T("nodeDetail.realIp"), FgSlate(realIp, semi: true), true, realIp),
            row("\uE8F1", "#8B5CF6", I18n.T("nodeDetail.mac"),     FgSlate(macStr, semi: true), true, macStr),
            row("\uE7F8", "#0369A1", I18n.T("nodeDetail.os"),
               Chip((n.Os ?? "--").ToLowerInvariant() is "windows" or "linux" or "macos" ? n.Os! : "--", "#F1F5F9", "#334155")),
            row("\uE716", "#D97706", I18n.T("nodeDetail.owner"),
               Border(HStack(4,
                   VIcon.Glyph("\uE77B", 10, Col.Tt("#B45309")),
                   TextBlock(n.CreatedBy ?? "--").FontSize(11).Foreground(Col.Tt("#B45309"))).VAlign(VerticalAlignment.Center))
                  .Background(Col.Of("#FEF3C7")).Padding(7, 2, 7, 2).CornerRadius(4)),
            row("\uE823", "#0EA5E9", I18n.T("nodeDetail.lastOnline"),
               FgSlate(lastOnline)));

        // ── tab panels ──
        var linkStatus = DnetListRows.GetLinkStatus(n, true, App.Services.Users.Current.Ip ?? string.Empty);
        // Direct, Relay and Timeout get fixed localized labels and colors. Any other status falls
        // back to DnetListPage.LinkText with the lower-cased enum name.
        var linkChip = linkStatus switch
        {
            DnetLinkStatus.Direct => Chip(I18n.T("dnetList.linkDirect"), "#DCFCE7", "#15803D"),
            DnetLinkStatus.Relay  => Chip(I18n.T("dnetList.linkRelay") , "#E0F2FE", "#0369A1"),
            DnetLinkStatus.Timeout => Chip(I18n.T("dnetList.timeOut")  , "#FEE2E2", "#B91C1C"),
            _                     => Chip(DnetListPage.LinkText(linkStatus.ToString().ToLowerInvariant()), "#F1F5F9", "#334155"),
        };
        // The nexthop type reads as normal only when Status equals "p2p", ignoring case. Any other
        // value, including null, reads as relay.
        var pathTab = VStack(0,
            KVRow(I18n.T("dnetList.link"), linkChip),
            KVRow("Nexthop IP", string.IsNullOrEmpty(n.Nexthop)   ? FgSlate("--") : Chip(n.Nexthop, "#E0F2FE", "#075985")),
            KVRow("Nexthop Type", Chip(string.Equals(n.Status, "p2p", StringComparison.OrdinalIgnoreCase) ? I18n.T("nodeDetail.nexthopNormal") : I18n.T("nodeDetail.nexthopRelay"), "#E0F2FE", "#0369A1")));

        var billingTab = VStack(0,
            KVRow(I18n.T("nodeDetail.billingStatus"), FgSlate(string.IsNullOrEmpty(n.BillingStatus) ? "--" : n.BillingStatus, semi: true)),
            KVRow(I18n.T("nodeDetail.expireTime"), FgSlate(n.ExpireTime is { ValueKind: JsonValueKind.Number } ex ? DateTimeOffset.FromUnixTimeSeconds(ex.GetInt64()).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "--")),
            KVRow(I18n.T("nodeDetail.subnet"),     FgSlate(string.IsNullOrEmpty(n.Subnet) ? "--" : n.Subnet)));

        var moreTab = VStack(0,
            KVRow(I18n.T("nodeDetail.appVersion"),  FgSlate(string.IsNullOrEmpty(n.AppVersion) ? "--" : n.AppVersion)),
            KVRow(I18n.T("nodeDetail.edgeVersion"), FgSlate(string.IsNullOrEmpty(n.EdgeVersion) ? "--" : n.EdgeVersion)),
            KVRow(I18n.T("nodeDetail.computerName"), FgSlate(string.IsNullOrEmpty(n.ComputerName) ? "--" : n.ComputerName)),
            KVRow("KCP", FgSlate(n.KcpEnabled ? "ON" : "OFF")));

        // Local function that closes over tab and setTab. The active tab is semibold in Sky800.
        // Pressing it marks the event handled, then selects that index.
        Element Tab(int index, string label) => TextBlock(label)
            .FontSize(13)
            .FontWeight(tab == index ? FontWeights.SemiBold : FontWeights.Normal)
            .Foreground(tab == index ? Sky800 : Slate500)
            .VAlign(VerticalAlignment.Center)
            .HAlign(HorizontalAlignment.Stretch)
            .AutomationName("node-detail-tab-" + label)
            .OnPointerPressed((_, e) => { e.Handled = true; setTab(index); });

        var tabBar = Border(
                Grid([GridSize.Star(1), GridSize.Star(1), GridSize.Star(1)], [],
                    Tab(0, I18n.T("nodeDetail.tab.path")).Grid(0, 0),
                    Tab(1, I18n.T("nodeDetail.tab.billing")).Grid(0, 1),
                    Tab(2, I18n.T("nodeDetail.tab.more")).Grid(0, 2)))
            .Padding(6, 9, 6, 9)
            .Background(Col.Of("#FFFFFF"))
            .BorderThickness(0, 0, 0, 1).BorderBrush(Col.Of("#E2E8F0"));

        // Only the selected tab body is built into the tree. The other two panels are computed but
        // not rendered.
        Element tabBody = tab switch
        {
            1       => billingTab,
            2       => moreTab,
            _       => pathTab,
        };
        // Horizontal scrolling is disabled, so long values stay in the 424-pixel width instead of
        // scrolling sideways.
        var scrollArea = VScroll.Viewer(Border(tabBody.Padding(6, 4, 6, 12))
            .Background(Col.Of("#FFFFFF")))
            .HorizontalScrollMode(Microsoft.UI.Xaml.Controls.ScrollMode.Disabled);

        // The title shows MemoDisplay when it is non-empty, otherwise NodeName. The close button
        // calls Props.OnClose directly.
        var header = Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Auto],
                TextBlock(string.IsNullOrEmpty(n.MemoDisplay) ? n.NodeName : n.MemoDisplay)
                    .FontSize(18).Bold().Foreground(Slate900).VAlign(VerticalAlignment.Center).Grid(0, 0),
                Button(VIcon.Glyph("\uE711", 12, Col.Tt("#475569")), Props.OnClose)
                    .Width(30).Height(30).CornerRadius(6)
                    .AutomationName("node-details-close")
                    .Resources(r => r.Set("ButtonBackground", Col.Of("#00FFFFFF"))
                                     .Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9")))
                    .Grid(0, 1))
            .Padding(16, 12, 12, 12);

        // Five auto-height rows hold the header, a divider, the info rows, a second divider and
        // the tab bar. The last star row gives the scroll area all remaining height.
        return Grid([GridSize.Star(1)],
                [GridSize.Auto, GridSize.Auto, GridSize.Auto, GridSize.Auto, GridSize.Auto, GridSize.Star(1)],
                    header.Grid(0, 0),
                    Border(Empty()).Height(1).Background(Col.Of("#E2E8F0")).Grid(1, 0),
                    VStack(0, topRows).Background(Col.Of("#FFFFFF")).Grid(2, 0),
                    Border(Empty()).Height(1).Background(Col.Of("#E2E8F0")).Grid(3, 0),
                    tabBar.Grid(4, 0),
                    scrollArea.Grid(5, 0))
            .Background(Col.Of("#FFFFFF"))
            .Width(424);
    }

    /// <summary>
    /// Uses the same 150-pixel label column as NodeDiagIpRow, so labels in the tabs line up with
    /// the top rows.
    /// </summary>
    private static Element KVRow(string label, Element value) =>
        Grid([GridSize.Px(150), GridSize.Star(1)], [GridSize.Auto],
                TextBlock(label).FontSize(12).Foreground(Col.Tt("#475569")).VAlign(VerticalAlignment.Center).Grid(0, 0),
                value.HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Center).Grid(0, 1))
            .Padding(16, 8, 16, 8);

    private static string RelativeTime(JsonElement? heartTime)
    {
        // A missing value or a non-number JSON kind gives "--".
        if (heartTime is not { } ht || ht.ValueKind != JsonValueKind.Number) return "--";
        var ms = ht.GetInt64();
        // Values above 10,000,000,000 are read as milliseconds, others as seconds. For example,
        // 1,700,000,000,000 is read as milliseconds and 1,700,000,000 as seconds.
        var dt = ms > 10_000_000_000L
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
            : DateTimeOffset.FromUnixTimeSeconds(ms);
        // The cast truncates, and a timestamp in the future gives a negative count, which falls
        // into the just-now case.
        var min = (int)(DateTimeOffset.UtcNow - dt).TotalMinutes;
        if (min < 1) return I18n.T("nodeDetail.justNow");
        // Integer division picks the largest whole unit. For example, 45 minutes shows 45 minutes,
        // 150 shows 2 hours and 3000 shows 2 days.
        if (min < 60) return $"{min}分钟前";
        if (min < 1440) return $"{min / 60}小时前";
        return $"{min / 1440}天前";
    }

    private static void CopyNodeText(string text)
    {
        // Empty text skips the clipboard and the toast. A null copyText also ends up here, because
        // the caller passes an empty string in its place.
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            // The clipboard write is wrapped in the try. On failure only a warning with the
            // exception message is logged, and no toast is shown.
            var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
            dp.SetText(text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
            App.Services.Toasts.Success("已复制");
        }
        catch (Exception ex) { App.Services.Log.Warn("[nodeDetail] 复制失败: " + ex.Message); }
    }

    /// <summary>Inline value chip.</summary>
    private static Element Chip(string text, string ev, string fg) =>
        Border(TextBlock(text).FontSize(11).Foreground(Col.Tt(fg)).VAlign(VerticalAlignment.Center))
            .Background(Col.Of(ev)).Padding(7, 2, 7, 2).CornerRadius(4);

    /// <summary>Value text with optional semibold weight.</summary>
    internal static Element FgSlate(string text, string color = "#334155", bool semi = false) =>
        HStack(6, TextBlock(text).FontSize(12).FontWeight(semi ? FontWeights.SemiBold : FontWeights.Normal)
            .Foreground(Col.Tt(color)).VAlign(VerticalAlignment.Center));

    /// <summary>Top-level info row with an optional copy button.</summary>
    internal static Element NodeDiagIpRow(string glyph, string color, string label, Element value,
        bool copy = false, string? copyText = null)
    {
        // Without the copy flag an Empty element takes the slot, so the row layout stays the same
        // either way.
        Element copyButton = Empty();
        if (copy)
        {
            // The copy text is captured when the row is built. Clicking copies the value from that
            // render, not a later one.
            copyButton = Button(VIcon.Glyph("\uE8C8", 11, Slate500), () => CopyNodeText(copyText ?? string.Empty))
                .Width(22).Height(22).Padding(0).CornerRadius(4)
                .AutomationName("node-detail-copy-" + label)
                .Resources(r => r.Set("ButtonBackground", Col.Of("#00FFFFFF"))
                                 .Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9")));
        }

        // The first column holds the glyph in a round 20-pixel badge next to the label. The second
        // column holds the value followed by the copy button.
        return Grid([GridSize.Px(150), GridSize.Star(1)], [GridSize.Auto],
                HStack(8,
                    Border(VIcon.Glyph(glyph, 12, Col.Tt(color))
                            .HAlign(HorizontalAlignment.Center)
                            .VAlign(VerticalAlignment.Center))
                        .Width(20).Height(20).CornerRadius(10).Background(Col.Of("#E0F2FE")),
                    TextBlock(label).FontSize(12).Foreground(Col.Tt("#475569")).VAlign(VerticalAlignment.Center))
                    .VAlign(VerticalAlignment.Center).Grid(0, 0),
                HStack(6, value, copyButton)
                    .VAlign(VerticalAlignment.Center).Grid(0, 1))
            .Padding(16, 4, 16, 4);
    }
}
