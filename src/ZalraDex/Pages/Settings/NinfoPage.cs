/*
 * Shows the Edge executable path from EdgeProcessManager in an input beside an AppPath label,
 * inside a white rounded card. On first render the component subscribes to ThemeService.Changed
 * and copies the theme version into state, so a theme switch triggers a re-render. The input's
 * change callback discards edits.
 */
using System;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using ZalraDex.Components;
using ZalraDex.Reactive;
using ZalraDex.Services;
using ZalraDex.Services.Edge;
using ZalraDex.Localization;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.Settings;

/// <summary>
/// Ninfo 页面：显示 Edge 可执行文件路径（只读）。
/// </summary>
internal sealed class NinfoPage : Component
{
    public override Element Render()
    {
        var (themeTick, setThemeTick) = UseState(0);
        UseEffect(() =>
        {
            void onThemeChanged() => setThemeTick(ThemeService.Version);
            ThemeService.Changed += onThemeChanged;
            // The cleanup detaches the same local delegate that was attached; a new lambda here
            // would leave the handler subscribed.
            return () => ThemeService.Changed -= onThemeChanged;
        }, Array.Empty<object>());

        return VStack(0,
            // 顶部：应用路径
            Grid(new[] { GridSize.Star(), GridSize.Star(2) }, children: new[]
            {
                VStack(0,
                    TextBlock("AppPath")
                        .FontSize(14).Bold()
                        .Foreground(Col.Tt("#0C4A6E")))
                .VAlign(VerticalAlignment.Center).Grid(0),
                VInput.Element(new VInputOptions(
                    EdgeProcessManager.EdgeExePath,
                    _ => { },
                    "",
                    null,
                    "ninfo-app-path",
                    32, 14, 38, 0, 12, true)).VAlign(VerticalAlignment.Center).Grid(0, 1)
            }).MinHeight(40)
        )
        .Background(Col.Of("#FFFFFF"))
        .CornerRadius(6)
        .Padding(12, 12, 12, 12)
        .Margin(0, 8, 0, 0);
    }
}
