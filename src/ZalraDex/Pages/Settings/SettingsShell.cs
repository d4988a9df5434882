/*
 * Renders the settings window: a 30-pixel custom title bar that drags the window and holds
 * minimize and close buttons, a left navigation column, and a content area whose heading and page
 * follow the selected index. That index lives in component state, seeded from InitialPageIndex;
 * clicking a nav item sets it, and StickyName and BuildContent turn it into a title key and a page
 * component. The static Host is the only route to the window for dragging, minimizing, closing and
 * the delayed pass that switches off horizontal scrolling, so with Host null these do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hosting;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Reactive;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.ElementExtensions;
using static Microsoft.UI.Reactor.BackdropExtensions;
using static Microsoft.UI.Reactor.GridExtensions;

namespace ZalraDex.Pages.Settings;

internal sealed class SettingsShell : Component
{
    /// <summary>
    /// Static, so every SettingsShell shares one host; each window action goes through
    /// Host?.OwningWindow and stops quietly at a null link.
    /// </summary>
    internal static ReactorHost? Host { get; set; }
    /// <summary>
    /// Used only as the seed passed to UseState; an index outside 0–10 shows the general page with
    /// no nav item highlighted.
    /// </summary>
    internal static int InitialPageIndex { get; set; }

    public override Element Render()
    {
        var (current, setCurrent) = UseState(InitialPageIndex);
        // Called on every render, so each render schedules another delayed pass over the visual
        // tree.
        DisableHorizontalScroll();
        // current and ThemeService.Version are passed to Memo alongside the builder, so the page
        // and the theme are both among its inputs.
        return Memo(c =>
        {
            c.UseI18n();
            // Columns come first and rows second, matching the .Grid(row, column, rowSpan,
            // columnSpan) placements: one column, an auto title-bar row and a star body row, with
            // the confirm dialog spanning both rows.
            return Grid(new[] { GridSize.Star(1d) }, new[] { GridSize.Auto, GridSize.Star(1d) },
                    Grid(new[] { GridSize.Star(1d) }, new[] { GridSize.Auto },
                            VStack()
                                .Height(30)
                                .Background(Col.Of("#00FFFFFF"))
                                .OnPointerPressed((_, e) =>
                                {
                                    // Marks the press handled so it goes no further, then starts a
                                    // window move; the fully transparent fill gives the strip
                                    // something to receive presses while showing nothing.
                                    e.Handled = true;
                                    var appWindow = Host?.OwningWindow?.AppWindow;
                                    if (appWindow != null) WindowDragHelper.StartMove(appWindow);
                                })
                                .Grid(0, 0, 1, 1),
                            TextBlock(I18n.T("settingPageTitle.windowTitle"))
                                .FontSize(11)
                                .Foreground(Col.Tt("#858C99"))
                                .IsHitTestVisible(false)
                                .Margin(12, 0, 0, 0)
                                .VAlign(VerticalAlignment.Center)
                                .Grid(0, 0, 1, 1),
                            HStack(0, CaptionButton("\uE921", "settings-minimize-button", () =>
                                {
                                    // Minimizing needs an OverlappedPresenter; any other
                                    // presenter, or a missing window, makes the as-cast null and
                                    // the call a no-op.
                                    var presenter = Host?.OwningWindow?.AppWindow?.Presenter as OverlappedPresenter;
                                    presenter?.Minimize();
                                }),
                                CaptionButton("\uE8BB", "settings-close-button", () => Host?.OwningWindow?.Close(), isClose: true))
                                .HAlign(HorizontalAlignment.Right)
                                .VAlign(VerticalAlignment.Top)
                                .Grid(0, 0, 1, 1))
                        .Height(30)
                        .Grid(0, 0, 1, 1),

                    Grid(new[] { GridSize.Auto, GridSize.Star(1d) }, Array.Empty<GridSize>(),
                            VStack(8d, MenuItems.SelectMany((item, i) => NavItem(item.i18nKey, item.glyph, i == current, () => setCurrent(i))).ToArray())
                                .Width(180)
                                .Background(Col.Of("#C8EFF4F9"))
                                .Padding(12, 12, 12, 12)
                                .VAlign(VerticalAlignment.Stretch)
                                .Grid(0, 0, 1, 1),

                            Grid(new[] { GridSize.Star(1d) }, new[] { GridSize.Auto, GridSize.Star(1d) },
                                    TextBlock(I18n.T($"settingPageTitle.stickyTitle.{StickyName(current)}"))
                                        .FontSize(22)
                                        .Bold()
                                        .Foreground(Col.Tt("#0C4A6E"))
                                        .Margin(24, 16, 0, 8)
                                        .Grid(0, 0, 1, 1),

                                    Border(
                                        VScroll.Viewer(BuildContent(current))
                                            .Padding(0, 12, 8, 12)
                                    )
                                        .Background(Col.Of("#00FFFFFF"))
                                        .BorderBrush(Col.Of("#FFE7E7E7"))
                                        .BorderThickness(0, 1, 0, 0)
                                        .Grid(1, 0, 1, 1))
                                .Background(Col.Of("#E6F3F4F6"))
                                .Padding(12, 0, 12, 0)
                                .Grid(0, 1, 1, 1))
                        .Background(Col.Of("#F3F4F6"))
                        .Grid(1, 0, 1, 1),
                    Component<VConfirmDialog>().Grid(0, 0, 2, 1))
                .Background(Col.Of("#00FFFFFF"))
                .Backdrop(BackdropKind.MicaAlt)
                .RequestedTheme(ThemeService.ElementTheme);
        }, current, ThemeService.Version);
    }

    /// <summary>
    /// Must keep the same order as MenuItems and BuildContent: index 3 gives heading key
    /// settingPageTitle.stickyTitle.RoutingTable, nav item leftTitle.RoutingTable and RoutePage.
    /// Index 0 and any unmatched index fall to GeneralSetup.
    /// </summary>
    private static string StickyName(int index) => index switch
    {
        1 => "DiagnosticTools",
        2 => "EventConfig",
        3 => "RoutingTable",
        4 => "ArpTable",
        5 => "NpingConfig",
        6 => "EngineSettings",
        7 => "TincConfig",
        8 => "NinfoConfig",
        9 => "ReconnectDiag",
        10 => "EdgeMonitor",
        _ => "GeneralSetup",
    };

    /// <summary>
    /// Named positions in MenuItems, e.g. PageIndexNping = 5 is the NpingConfig entry; they must
    /// track any reordering of that array.
    /// </summary>
    internal const int PageIndexDiagnostic = 1;
    internal const int PageIndexEvent = 2;
    internal const int PageIndexNping = 5;
    internal const int PageIndexEngine = 6;

    // Turns off horizontal scrolling in every ScrollViewer of the window once it has mounted.
    private static async void DisableHorizontalScroll()
    {
        // An async void method returns nothing to await, so the empty catch keeps a failure in the
        // window lookup or tree walk from escaping.
        try
        {
            // Waits before walking so the window content has built its ScrollViewers; any created
            // afterwards are not touched.
            await Task.Delay(300);
            var content = Host?.OwningWindow?.NativeWindow?.Content;
            if (content != null) DisableHorizontalScrollIn(content);
        }
        catch { }
    }

    /// <summary>
    /// Depth-first walk that disables both the horizontal bar and horizontal scroll mode on each
    /// ScrollViewer, then still descends into its children so nested viewers are covered.
    /// </summary>
    private static void DisableHorizontalScrollIn(DependencyObject node)
    {
        if (node == null) return;
        if (node is Microsoft.UI.Xaml.Controls.ScrollViewer sv)
        {
            sv.HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled;
            sv.HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled;
        }
        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++) DisableHorizontalScrollIn(VisualTreeHelper.GetChild(node, i));
    }

    /// <summary>
    /// Array position is the page index shared by current, StickyName, BuildContent and the
    /// PageIndex constants; each entry pairs a nav-label key with an icon glyph.
    /// </summary>
    private static readonly (string i18nKey, string glyph)[] MenuItems =
    {
        ("settingPageTitle.leftTitle.GeneralSetup", "\uE713"),
        ("settingPageTitle.leftTitle.DiagnosticTools", "\uE7B8"),
        ("settingPageTitle.leftTitle.EventConfig", "\uE81C"),
        ("settingPageTitle.leftTitle.RoutingTable", "\uF0E2"),
        ("settingPageTitle.leftTitle.ArpTable", "\uE730"),
        ("settingPageTitle.leftTitle.NpingConfig", "\uE774"),
        ("settingPageTitle.leftTitle.EngineSettings", "\uE968"),
        ("settingPageTitle.leftTitle.TincConfig", "\uE8A5"),
        ("settingPageTitle.leftTitle.NinfoConfig", "\uE946"),
        ("settingPageTitle.leftTitle.ReconnectDiag", "\uE72C"),
        ("settingPageTitle.leftTitle.EdgeMonitor", "\uE9D9"),
    };

    /// <summary>
    /// Yields a one-item sequence so the render code can flatten all items with SelectMany; the
    /// active item keeps its #C4D8E4 fill on hover and press, while inactive ones turn grey on
    /// hover.
    /// </summary>
    private static IEnumerable<Element> NavItem(string i18nKey, string glyph, bool active, Action onClick)
    {
        yield return Button(
                HStack(
                    8d,
                    Icon(FontIcon(glyph, null, 14)),
                    TextBlock(I18n.T(i18nKey)).FontSize(12).Bold()
                ),
                onClick)
            .Height(30)
            .Padding(10, 0, 10, 0)
            .CornerRadius(6d)
            .HAlign(HorizontalAlignment.Stretch)
            .HorizontalContentAlignment(HorizontalAlignment.Left)
            .Background(active ? Col.Of("#C4D8E4") : Col.Of("#00FFFFFF"))
            .AutomationName(i18nKey)
            .Resources(r => r
                .Set("ButtonForeground", active ? Col.Tt("#0C4A6E") : Col.Tt("#858C99"))
                .Set("ButtonForegroundPointerOver", Col.Tt("#0C4A6E"))
                .Set("ButtonBackgroundPointerOver", active ? Col.Of("#C4D8E4") : Col.Of("#DCDCDC"))
                .Set("ButtonBackgroundPressed", active ? Col.Of("#C4D8E4") : Col.Of("#DCDCDC"))
                .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")));
    }

    /// <summary>
    /// Same order and fallback as StickyName: index 1 gives CheckPage under the DiagnosticTools
    /// heading.
    /// </summary>
    internal static Element BuildContent(int index) => index switch
    {
        1 => Component<CheckPage>(),
        2 => Component<EventPage>(),
        3 => Component<RoutePage>(),
        4 => Component<ArpPage>(),
        5 => Component<NpingPage>(),
        6 => Component<EngineSettingsPage>(),
        7 => Component<TincConfigPage>(),
        8 => Component<NinfoPage>(),
        9 => Component<ReconnectPage>(),
        10 => Component<EdgeMonitorPage>(),
        _ => Component<GeneralSettingsPage>(),
    };

    /// <summary>
    /// 43×30 button filling the 30-pixel title bar, borderless with a transparent resting fill;
    /// isClose switches hover and press to the close tokens with white text, others use the
    /// title-bar tokens.
    /// </summary>
    internal static Element CaptionButton(string glyph, string automationName, Action onClick, bool isClose = false)
        => Button(Icon(FontIcon(glyph, null, 10)), onClick)
            .Width(43)
            .Height(30)
            .Padding(0)
            .CornerRadius(0)
            .AutomationName(automationName)
            .Set(b => b.BorderThickness = new Thickness(0))
            .Resources(r =>
            {
                r.Set("ButtonBackground", Col.Of("#00FFFFFF"));
                r.Set("ButtonBorderBrush", Col.Of("#00FFFFFF"));
                r.Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"));
                r.Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF"));
                if (isClose)
                {
                    r.Set("ButtonForeground", Col.Tt("#334155"));
                    r.Set("ButtonForegroundPointerOver", Col.Tt("#FFFFFF"));
                    r.Set("ButtonForegroundPressed", Col.Tt("#FFFFFF"));
                    r.Set("ButtonBackgroundPointerOver", ThemeTokens.CloseHover);
                    r.Set("ButtonBackgroundPressed", ThemeTokens.ClosePressed);
                }
                else
                {
                    r.Set("ButtonBackgroundPointerOver", ThemeTokens.TitlebarHover);
                    r.Set("ButtonBackgroundPressed", ThemeTokens.TitlebarPressed);
                }
            });
}
