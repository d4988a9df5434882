/*
 * Renders a settings page that loads the routing table from RouteTableService and filters it in
 * memory by the configured interface address and a search box. It shows the result as a
 * five-column table with hover highlighting, a count footer and a subnet label. Hook state is
 * declared in Render, and the memoized body is rebuilt only when one of its listed dependencies
 * changes. A per-instance sequence counter lets only the newest load write its result. Static
 * helpers build the header cells, data cells, dividers and the subnet text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Reactive;
using ZalraDex.Services.Diagnostics;
using ZalraDex.Services.Edge;
using ZalraDex.Theming;

namespace ZalraDex.Pages.Settings;

/// <summary>路由表页。</summary>
internal sealed class RoutePage : Component
{
    /// <summary>
    /// Bumped at the start of each load. A load that finishes after a newer one has started sees a
    /// different value and drops its result.
    /// </summary>
    private int _loadSeq;

    public override Element Render()
    {
        var (routes, setRoutes) = UseState(new List<RouteEntry>());
        var (loading, setLoading) = UseState(false);
        var (searchText, setSearchText) = UseState("");
        var (brivivioOnly, setBrivivioOnly) = UseState(true);
        // -1 means no row is hovered. Other values are positions in the filtered list, not in
        // routes.
        var (hoveredIdx, setHoveredIdx) = UseState(-1);

        return Factories.Memo(ctx =>
        {
            ReactiveHooks.UseI18n(ctx);

            async Task LoadAsync()
            {
                // Example: load A takes seq 1, then a refresh B takes seq 2. When A returns, 1 !=
                // 2, so A leaves routes alone and loading stays true until B clears it.
                int seq = ++_loadSeq;
                setLoading(true);
                var list = await RouteTableService.GetRoutesAsync();
                if (seq != _loadSeq) return;
                setRoutes(list);
                setLoading(false);
            }

            // The empty dependency array runs this once on mount. Later reloads come only from the
            // refresh button.
            ctx.UseEffect(() => _ = LoadAsync(), Array.Empty<object>());

            // This is read on each memo rebuild. It is not a dependency, so a changed address
            // shows up only after a listed dependency changes.
            var brivivioIp = DnetConfigStore.Load().Ip;
            var filtered = routes.AsEnumerable();
            // With an empty configured address the interface filter is skipped even when the
            // checkbox is on, and the warning tag in the toolbar appears instead.
            if (brivivioOnly && brivivioIp.Length > 0)
                filtered = filtered.Where(r => r.Interface == brivivioIp);
            var q = searchText.Trim();
            // Only destination, gateway and interface are searched, case-insensitively. Netmask is
            // not matched.
            if (q.Length > 0)
                filtered = filtered.Where(r =>
                    r.Destination.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    r.Gateway.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    r.Interface.Contains(q, StringComparison.OrdinalIgnoreCase));
            // Materialized once so that the row loop, the empty checks and the footer count all
            // see the same filtered rows.
            var list = filtered.ToList();

            // Table header
            var header = Factories.Grid(
                new[] { GridSize.Px(32), GridSize.Star(25), GridSize.Star(26), GridSize.Star(22), GridSize.Star(27) },
                Array.Empty<GridSize>(),
                HeaderArt("#", 0), HeaderArt(I18n.T("routePage.colDestination"), 1),
                HeaderArt(I18n.T("routePage.colNetmask"), 2), HeaderArt(I18n.T("routePage.colGateway"), 3),
                HeaderArt(I18n.T("routePage.colInterface"), 4))
                .Background(Col.Of("#F8FAFC"))
                .BorderThickness(0, 0, 0, 1).BorderBrush(Col.Of("#E2E8F0"));

            var bodyStack = new List<Element> { header };
            for (int i2 = 0; i2 < list.Count; i2++)
            {
                // A divider goes between rows only, never above the first one.
                if (i2 > 0) bodyStack.Add(GlassDivider());
                bodyStack.Add(Row(list[i2], i2));
            }

            // Order matters: an empty table reports no entries before any filter message. The
            // clear-filters message appears only when routes exist but none match. While loading,
            // the spinner is shown below any rows already drawn.
            if (!loading && routes.Count == 0)
                bodyStack.Add(Factories.VStack(8,
                    VIcon.Glyph("\uE721", 40, Col.Tt("#CBD5E1")).HAlign(HorizontalAlignment.Center),
                    Factories.TextBlock(I18n.T("routePage.noEntries")).FontSize(13).Foreground(Col.Tt("#94A3B8")).HAlign(HorizontalAlignment.Center))
                    .Padding(0, 64, 0, 64));
            else if (!loading && list.Count == 0)
                bodyStack.Add(Factories.VStack(8,
                    VIcon.Glyph("\uE721", 40, Col.Tt("#CBD5E1")).HAlign(HorizontalAlignment.Center),
                    Factories.TextBlock(I18n.T("routePage.noMatch")).FontSize(13).Foreground(Col.Tt("#94A3B8")).HAlign(HorizontalAlignment.Center),
                    Factories.HyperlinkButton(I18n.T("routePage.clearFilters"), null, () =>
                    { setSearchText(""); setBrivivioOnly(false); }).FontSize(12))
                    .Padding(0, 64, 0, 64));
            else if (loading)
                bodyStack.Add(Factories.HStack(8,
                    Factories.ProgressRing().Width(19).Height(19).Foreground(Col.Tt("#0284C7")),
                    Factories.TextBlock(I18n.T("routePage.loading")).FontSize(13).Foreground(Col.Tt("#64748B")))
                    .HAlign(HorizontalAlignment.Center).Padding(0, 64, 0, 64));

            // Both borders share cell 0,0. The first is shifted 1px down with a translucent fill
            // to act as a shadow. Hit testing is off on it so pointer events reach the card and
            // its rows.
            var tableCard = Factories.Grid(
                new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
                // Shadow
                Factories.Border(Factories.Empty())
                    .CornerRadius(12).Background(Col.Of("#0D000000")).IsHitTestVisible(false)
                    .Margin(0, 1, 0, -1).Grid(0, 0, 1, 1),
                // Card
                Factories.Border(Factories.VStack(0, bodyStack.ToArray()))
                    .Background(Col.Of("#FFFFFF"))
                    .BorderBrush(Col.Of("#E2E8F0")).BorderThickness(1).CornerRadius(12)
                    .HAlign(HorizontalAlignment.Stretch)
                    .Grid(0, 0, 1, 1));

            // Shown only when the interface filter is checked, no address is configured and routes
            // exist, telling the user that the whole table is listed.
            var allRoutesTag = Factories.TextBlock(I18n.T("routePage.allRoutes"))
                .FontSize(12).Foreground(Col.Tt("#F59E0B")).VAlign(VerticalAlignment.Center)
                .ToolTip(I18n.T("routePage.noBrivivioIpHint"));

            // Layout: a toolbar (search, tag, checkbox, refresh or spinner), the table card, then
            // a footer with filtered and total counts and the subnet label when an address is set.
            var body = Factories.VStack(0,
                Factories.Grid(
                    new[] { GridSize.Star(1), GridSize.Auto, GridSize.Auto, GridSize.Auto },
                    Array.Empty<GridSize>(),
                    VInput.Element(new VInputOptions(searchText, setSearchText,
                        I18n.T("routePage.searchPlaceholder"), "\uE721", "route-search", 32, 14, 38, 0, 12)).HAlign(HorizontalAlignment.Stretch).Grid(0, 0, 1, 1),
                    Factories.When(brivivioOnly && brivivioIp.Length == 0 && routes.Count > 0, () => allRoutesTag).Margin(0, 0, 0, 0).Grid(0, 1, 1, 1),
                    VCheckbox.Element(brivivioOnly, setBrivivioOnly, I18n.T("routePage.brivivioOnly"), 12).VAlign(VerticalAlignment.Center).Margin(12, 0, 0, 0).Grid(0, 2, 1, 1),
                    (loading ? Factories.ProgressRing().Width(16).Height(16).Foreground(Col.Tt("#075985")).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
                             : VButton.Secondary(Factories.Icon(Factories.FontIcon("\uE72C", null, 14)), () => _ = LoadAsync(),
                                 new VButtonOptions(null, null, null, null, null, null, false, null, null, null, null, null, false, 1, null, true)
                                 { Width = 32, Height = 32, CornerRadius = 16 }).VAlign(VerticalAlignment.Center))
                    .Margin(12, 0, 0, 0)
                    .Grid(0, 3, 1, 1)
                ).Margin(0, 0, 0, 12),
                tableCard,
                Factories.Grid(new[] { GridSize.Star(1), GridSize.Auto }, Array.Empty<GridSize>(),
                    Factories.HStack(0,
                        Factories.TextBlock(I18n.T("routePage.showing") + " ").FontSize(10).Foreground(Col.Tt("#94A3B8")),
                        Factories.TextBlock(list.Count.ToString()).FontSize(10).Bold().Foreground(Col.Tt("#475569")),
                        Factories.TextBlock(" / ").FontSize(10).Foreground(Col.Tt("#94A3B8")),
                        Factories.TextBlock(routes.Count.ToString()).FontSize(10).Bold().Foreground(Col.Tt("#475569"))
                    ).VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
                    Factories.When(brivivioIp.Length > 0, () =>
                        Factories.TextBlock(I18n.T("routePage.brivivioSubnet") + ": " + FormatCidr(brivivioIp))
                            .FontSize(10).Foreground(Col.Tt("#0EA5E9")).VAlign(VerticalAlignment.Center).Grid(0, 1, 1, 1))
                ).Margin(4, 8, 4, 0)
            ).Padding(24, 8, 24, 8);

            return body;

            // index is zero-based within the filtered list and displayed as index+1. Hovering sets
            // hoveredIdx, which is a memo dependency, so entering or leaving a row rebuilds the
            // page body.
            Element Row(RouteEntry r, int index) =>
                Factories.Grid(
                    new[] { GridSize.Px(32), GridSize.Star(25), GridSize.Star(26), GridSize.Star(22), GridSize.Star(27) },
                    Array.Empty<GridSize>(),
                    Art((index + 1).ToString(), 0, "#94A3B8", 12),
                    Art(r.Destination, 1, "#334155", 13, semi: true, mono: true),
                    Art(r.Netmask, 2, "#475569", 13, mono: true),
                    Art(r.Gateway, 3, "#475569", 13, mono: true),
                    Art(r.Interface, 4, "#475569", 13, mono: true))
                .Background(index == hoveredIdx ? Col.Of("#66F0F9FF") : Col.Of("#00FFFFFF"))
                .OnPointerEntered((_, _) => setHoveredIdx(index))
                .OnPointerExited((_, _) => setHoveredIdx(-1));
        }, new object[] { routes, loading, searchText, brivivioOnly, hoveredIdx, I18n.Version, ThemeService.Version });
    }

    /// <summary>
    /// col must match a column of the five-column grid used by the header and Row, or the cell
    /// lands in the wrong place.
    /// </summary>
    internal static Element HeaderArt(string text, int col) =>
        Factories.Border(Factories.TextBlock(text).FontSize(11).Bold().Foreground(Col.Tt("#64748B")))
            .Padding(16, 9, 16, 11).VAlign(VerticalAlignment.Center).Grid(0, col, 1, 1);

    /// <summary>
    /// mono switches to Consolas. semi casts the element to TextBlockElement, which holds here
    /// because the wrapped element comes from Factories.TextBlock.
    /// </summary>
    internal static Element Art(string text, int col, string fg, double fs, bool semi = false, bool mono = false) =>
        Factories.Border(Factories.TextBlock(text).FontSize(fs)
                .ApplyIf(mono, t => t.FontFamily("Consolas"))
                .ApplyIf(semi, t => ((TextBlockElement)t).SemiBold())
                .Foreground(Col.Tt(fg)))
            .Padding(8, 8, 8, 8).VAlign(VerticalAlignment.Center).Grid(0, col, 1, 1);

    /// <summary>
    /// A 1px-high stretched border around an empty TextBlock, used as a row separator inside the
    /// VStack.
    /// </summary>
    internal static Element GlassDivider() =>
        Factories.Border(Factories.TextBlock(string.Empty))
            .Height(1).Background(Col.Of("#F1F5F9")).HAlign(HorizontalAlignment.Stretch);

    internal static string FormatCidr(string ip)
    {
        var parts = ip.Split('.');
        if (parts.Length != 4) return ip;
        return $"{parts[0]}.{parts[1]}.{parts[2]}.0/24";
    }
}
