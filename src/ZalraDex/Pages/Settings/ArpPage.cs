/*
 * Shows the machine's ARP table as a filterable list, with a search box, a checkbox that limits
 * rows to the most common 10.x.y.0/24 subnet, a refresh button and a footer with counts. Render
 * keeps the entry list, a loading flag, the search text, the subnet filter flag and the hovered
 * row index in state. LoadAsync fills the entry list from ArpTableService. A memoized body turns
 * that state into a filtered list and rebuilds the table from it. The header and each data row
 * share one four-column grid layout (48px, star, star, 110px), so their cells line up.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Reactive;
using ZalraDex.Services.Diagnostics;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.Settings;

/// <summary>
/// ARP table page.
/// </summary>
internal sealed class ArpPage : Component
{
    /// <summary>
    /// Counts load requests. Each LoadAsync call increments it and keeps its own number, so only
    /// the newest request may apply its result. It is a plain field, so it is read and written at
    /// once rather than through a render.
    /// </summary>
    private int _loadSeq;
    public override Element Render()
    {
        // vipOnly starts true, so the subnet filter is on from the first render. A hoveredIdx of
        // -1 means no row is hovered.
        var (entries, setEntries)       = UseState<List<ArpEntry>>([]);
        var (loading, setLoading)       = UseState(false);
        var (searchText, setSearchText) = UseState("");
        var (vipOnly, setVipOnly)       = UseState(true);
        var (hoveredIdx, setHoveredIdx) = UseState(-1);

        async Task LoadAsync()
        {
            // If refresh is triggered twice, the first call takes 1 and the second takes 2. When
            // the first await returns, _loadSeq is already 2, so the first list is dropped.
            var seq = ++_loadSeq;
            setLoading(true);
            var list = await ArpTableService.GetEntriesAsync();
            // A stale call returns without clearing loading. The newer call still in flight clears
            // it when it finishes.
            if (seq != _loadSeq) return;
            setEntries(list);
            setLoading(false);
        }

        // The builder runs again only when one of the trailing dependencies changes. I18n.Version
        // and ThemeService.Version are in that list so that a language or theme change also
        // rebuilds the page.
        return Memo(ctx =>
        {
            ctx.UseI18n();

            // The empty dependency array runs this once, starting the first load. The returned
            // task is discarded.
            ctx.UseEffect(() => { _ = LoadAsync(); }, []);

            // The subnet is worked out from the unfiltered entries, so typing in the search box
            // never changes it.
            var vipSubnet = DetectVipSubnet(entries);

            IEnumerable<ArpEntry> filtered = entries;
            // The filter needs a detected subnet. If no entry has a 10.x.y address, vipOnly has no
            // effect.
            if (vipOnly && vipSubnet.Length > 0)
            {
                var prefix = vipSubnet.Replace(".0/24", ".");
                filtered = filtered.Where(e => e.Ip.StartsWith(prefix, StringComparison.Ordinal));
            }
            // The trimmed query is matched case-insensitively as a substring of the IP, the MAC or
            // the interface. An empty or whitespace-only query skips this filter.
            var q = searchText.Trim();
            if (q.Length > 0)
                filtered = filtered.Where(e =>
                    e.Ip.Contains(q, StringComparison.OrdinalIgnoreCase)      ||
                    e.Mac.Contains(q, StringComparison.OrdinalIgnoreCase)     ||
                    e.Interface.Contains(q, StringComparison.OrdinalIgnoreCase));

            // The list is materialized once, so the count and the indexed loop below do not re-run
            // the Where chains.
            var filteredList = filtered.ToList();

            Element DataRow(ArpEntry e, int index)
            {
                // index is the position in the filtered list. Row numbers and hover highlighting
                // therefore follow the filtered order, not the original table.
                var isHovered = index == hoveredIdx;
                return Grid(
                        [GridSize.Px(48), GridSize.Star(1), GridSize.Star(1), GridSize.Px(110)],
                        [],
                        [
                            CellText((index + 1).ToString(), 0, "#94A3B8"),
                            CellText(e.Ip,   1, "#334155", bold: true, mono: true),
                            CellText(e.Mac,  2, "#475569", mono: true),
                            TypeBadge(e.EntryType)
                        ])
                    .Background(isHovered ? Col.Of("#66F0F9FF") : Col.Of("#00FFFFFF"))
                    .OnPointerEntered((_, _) => setHoveredIdx(index))
                    .OnPointerExited((_, _) => setHoveredIdx(-1));
            }

            var headerRow = Grid(
                    [GridSize.Px(48), GridSize.Star(1), GridSize.Star(1), GridSize.Px(110)],
                    [],
                    [
                        HeaderCol("#", 0),
                        HeaderCol(I18n.T("arpPage.colIp"), 1),
                        HeaderCol(I18n.T("arpPage.colMac"), 2),
                        HeaderCol(I18n.T("arpPage.colType"), 3)
                    ])
                .Background(Col.Of("#F8FAFC"))
                .BorderThickness(0, 0, 0, 1)
                .BorderBrush(Col.Of("#E2E8F0"));

            // The header always comes first, and dividers appear only between data rows. When not
            // loading, the no-entries message takes priority over the no-match message. While
            // loading, only the spinner row is appended.
            var rows = new List<Element> { headerRow };
            for (int i = 0; i < filteredList.Count; i++)
            {
                if (i > 0) rows.Add(Divider());
                rows.Add(DataRow(filteredList[i], i));
            }

            // Empty states
            if (!loading && entries.Count == 0)
                rows.Add(VStack(8,
                    VIcon.Glyph("\uE721", 40, Col.Tt("#CBD5E1")).HAlign(HorizontalAlignment.Center),
                    TextBlock(I18n.T("arpPage.noEntries")).FontSize(13).Foreground(Col.Tt("#94A3B8")).HAlign(HorizontalAlignment.Center)
                ).Padding(0, 64, 0, 64));
            else if (!loading && filteredList.Count == 0)
                rows.Add(VStack(8,
                    VIcon.Glyph("\uE721", 40, Col.Tt("#CBD5E1")).HAlign(HorizontalAlignment.Center),
                    TextBlock(I18n.T("arpPage.noMatch")).FontSize(13).Foreground(Col.Tt("#94A3B8")).HAlign(HorizontalAlignment.Center),
                    HyperlinkButton(I18n.T("arpPage.clearFilters"), null, () =>
                    {
                        // Both filters are cleared. Turning vipOnly off as well means every entry
                        // is shown.
                        setSearchText("");
                        setVipOnly(false);
                    }).FontSize(12)
                ).Padding(0, 64, 0, 64));
            else if (loading)
                rows.Add(HStack(8,
                    ProgressRing().Width(19).Height(19).Foreground(Col.Tt("#0284C7")),
                    TextBlock(I18n.T("arpPage.loading")).FontSize(13).Foreground(Col.Tt("#64748B"))
                ).HAlign(HorizontalAlignment.Center).Padding(0, 64, 0, 64));

            // Both children sit in the same grid cell. The translucent border behind the card is
            // offset one pixel down and ignores hit testing, so it acts as a shadow.
            var tableCard = Grid(
                [GridSize.Star(1)],
                [GridSize.Star(1)],
                [
                    Border(Empty())
                        .CornerRadius(12)
                        .Background(Col.Of("#0D000000"))
                        .IsHitTestVisible(false)
                        .Margin(0, 1, 0, -1)
                        .Grid(0, 0, 1, 1),
                    Border(VStack(0, rows.ToArray()))
                        .Background(Col.Of("#FFFFFF"))
                        .BorderBrush(Col.Of("#E2E8F0")).BorderThickness(1)
                        .CornerRadius(12)
                        .HAlign(HorizontalAlignment.Stretch)
                        .Grid(0, 0, 1, 1)
                ]);

            // While a load is running, the refresh button is replaced by a spinner, so it cannot
            // be clicked again until that load finishes.
            Element refreshBtn = loading
                ? ProgressRing().Width(16).Height(16).Foreground(Col.Tt("#075985")).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
                : VButton.Secondary(
                    Icon(FontIcon("\uE72C", fontSize: 14.0)),
                    () => { _ = LoadAsync(); },
                    new VButtonOptions { Width = 32, Height = 32, CornerRadius = 16 }
                ).VAlign(VerticalAlignment.Center);

            // The search box takes the star column and stretches, while the checkbox and the
            // refresh control take only their own width.
            return VStack(0,
                // Page header
                Grid(
                    [GridSize.Star(1), GridSize.Auto, GridSize.Auto],
                    [],
                    [
                        VInput.Element(new VInputOptions(searchText, setSearchText, I18n.T("arpPage.searchPlaceholder"),
                            "\uE721", "arp-search", 32, 14, 38, 0, 12, false, false, null))
                            .HAlign(HorizontalAlignment.Stretch).Grid(0, 0, 1, 1),
                        VCheckbox.Element(vipOnly, setVipOnly, I18n.T("arpPage.vipOnly"), 12, null)
                            .VAlign(VerticalAlignment.Center).Margin(12, 0, 0, 0).Grid(0, 1, 1, 1),
                        refreshBtn.Margin(12, 0, 0, 0).Grid(0, 2, 1, 1)
                    ]).Margin(0, 0, 0, 12),

                // Table card
                tableCard,

                // Footer
                Grid(
                    [GridSize.Star(1), GridSize.Auto],
                    [],
                    [
                        HStack(0,
                            TextBlock(I18n.T("arpPage.showing") + " ").FontSize(10).Foreground(Col.Tt("#94A3B8")),
                            TextBlock(filteredList.Count.ToString()).FontSize(10).Bold().Foreground(Col.Tt("#475569")),
                            TextBlock(" / ").FontSize(10).Foreground(Col.Tt("#94A3B8")),
                            TextBlock(entries.Count.ToString()).FontSize(10).Bold().Foreground(Col.Tt("#475569"))
                        ).VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
                        When(vipSubnet.Length > 0, () =>
                            TextBlock(I18n.T("arpPage.vipSubnet") + ": " + vipSubnet).FontSize(10).Foreground(Col.Tt("#0EA5E9"))
                                .VAlign(VerticalAlignment.Center).Grid(0, 1, 1, 1)
                        )
                    ]).Margin(4, 8, 4, 0)

            ).Padding(24, 8, 24, 8);
        }, entries, loading, searchText, vipOnly, hoveredIdx, I18n.Version, ThemeService.Version);
    }

    private static string DetectVipSubnet(List<ArpEntry> items)
    {
        var cnt = new Dictionary<string, int>();
        foreach (var e in items)
        {
            var parts = e.Ip.Split('.');
            if (parts.Length != 4 || parts[0] != "10") continue;
            var key = $"{parts[0]}.{parts[1]}.{parts[2]}";
            cnt[key] = cnt.GetValueOrDefault(key) + 1;
        }
        // On an empty dictionary, FirstOrDefault yields a default pair whose Key is null. The next
        // line checks for this.
        var best = cnt.OrderByDescending(kv => kv.Value).FirstOrDefault();
        return best.Key != null ? best.Key + ".0/24" : "";
    }

    /// <summary>
    /// Places the header in row 0 of the given column. It uses the same 16px horizontal padding as
    /// CellText so the headers align with the data.
    /// </summary>
    internal static Element HeaderCol(string text, int col) =>
        Border(TextBlock(text).FontSize(11).Bold().Foreground(Col.Tt("#64748B")))
            .Padding(16, 10, 16, 10).VAlign(VerticalAlignment.Center)
            .Grid(0, col, 1, 1);

    /// <summary>
    /// The type chooses both the translation key arpPage.type.{type} and the colors. Any type other
    /// than "dynamic" or "static" gets the neutral gray pair. The badge always goes in column 3.
    /// </summary>
    internal static Element TypeBadge(string type) =>
        Border(
            TextBlock(I18n.T($"arpPage.type.{type}")).FontSize(10).Bold().Foreground(Col.Tt(
                type switch { "dynamic" => "#0284C7", "static" => "#D97706", _ => "#64748B" }))
        ).Background(Col.Of(type switch { "dynamic" => "#F0F9FF", "static" => "#FFFBEB", _ => "#F8FAFC" }))
         .CornerRadius(4).Padding(8, 2, 8, 2).VAlign(VerticalAlignment.Center)
         .Grid(0, 3, 1, 1);

    /// <summary>
    /// A one-pixel-high stretched border with an empty text child, used as a thin separator between
    /// rows.
    /// </summary>
    internal static Element Divider() =>
        Border(TextBlock(string.Empty)).Height(1).Background(Col.Of("#F1F5F9")).HAlign(HorizontalAlignment.Stretch);

    /// <summary>
    /// mono switches the text to Consolas, and bold applies Bold. The cell goes in row 0 of the
    /// given column of the row's grid.
    /// </summary>
    internal static Element CellText(string text, int col, string fg, bool bold = false, bool mono = false) =>
        Border(
            TextBlock(text).FontSize(13)
                .ApplyIf(mono, t => t.FontFamily("Consolas"))
                .ApplyIf(bold, t => ((TextBlockElement)t).Bold())
                .Foreground(Col.Tt(fg))
        ).Padding(16, 8, 16, 8).VAlign(VerticalAlignment.Center)
         .Grid(0, col, 1, 1);
}
