/*
 * Lets the user pick a group icon from GroupIconOption.Options, laid out four per row with the
 * current choice highlighted. Clicking a card only changes the local selection. Confirm sends the
 * selection, and reset sends a fixed icon class, through SetGroupIconAsync, calling OnSaved on
 * success or showing the exception message on failure. When both AnchorX and AnchorY are given,
 * the grid and buttons appear in an anchored popover; otherwise they appear in a modal overlay.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using ZalraDex.Components;
using ZalraDex.Models;
using ZalraDex.Theming;

namespace ZalraDex.Pages.Home;

/// <summary>
/// 图标选择弹窗：4 列网格展示图标，当前选中蓝色高亮。
/// </summary>
internal sealed class IconSelectorDialog : Component<IconSelectorDialogProps>
{
    public override Element Render()
    {
        var (_, setThemeTick) = UseState(0);
        // Setting the tick only triggers a re-render when the theme changes; the returned cleanup
        // removes the handler from the static event.
        UseEffect(() =>
        {
            void OnThemeChanged() => setThemeTick(ThemeService.Version);
            ThemeService.Changed += OnThemeChanged;
            return () => ThemeService.Changed -= OnThemeChanged;
        }, Array.Empty<object>());

        // Selection starts at the group's stored icon class, or empty when that is null, and stays
        // local until confirm or reset.
        var (selected, setSelected) = UseState(Props.Data.Icon ?? string.Empty);
        var (_, setSaving) = UseState(false);
        var (error, setError) = UseState<string?>(null);

        // Saving is reset only on failure; exceptions from long.Parse on IdText, from the service
        // or from OnSaved all become the error text.
        async Task SaveAsync(string icon)
        {
            setSaving(true);
            setError(null);
            try
            {
                await ZalraDex.App.Services.Home.SetGroupIconAsync(long.Parse(Props.Data.IdText), icon);
                Props.OnSaved();
            }
            catch (Exception ex)
            {
                setError(ex.Message);
                setSaving(false);
            }
        }

        var options = GroupIconOption.Options;
        // This is ceiling division: 10 options give (10 + 3) / 4 = 3 auto-height rows, and 8 give
        // exactly 2.
        var rows = (options.Length + 3) / 4;

        // Option i lands at row i / 4, column i % 4, so index 5 sits in row 1, column 1.
        var iconGrid = Factories.Grid(
            new GridSize[] { GridSize.Star(1), GridSize.Star(1), GridSize.Star(1), GridSize.Star(1) },
            Enumerable.Repeat(GridSize.Auto, rows).ToArray(),
            options.Select((icon, i) => BuildIconOption(selected, setSelected)(icon)
                .Grid(i / 4, i % 4)).ToArray());

        // 恢复默认 / 确认按钮行
        var bottomRow = Factories.Grid(
            new GridSize[] { GridSize.Star(1), GridSize.Auto },
            new GridSize[] { GridSize.Auto },
            new Element[]
            {
                VButton.Secondary(
                    "恢复默认",
                    () => _ = SaveAsync("icon-[streamline-sharp-color--database-server-2-flat]"),
                    new VButtonOptions("\uE72C", null, 28, null, null, 12, false, Col.Of("#FFFFFF"), null, null, null, Col.Of("#E2E8F0"), false, 1, "icon-reset", true))
                    .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Left).Grid(0, 0),
                Factories.HStack(spacing: 6,
                    VButton.Secondary(
                        "取消",
                        Props.OnClose,
                        new VButtonOptions(null, null, 28, null, null, 12, false, Col.Of("#FFFFFF"), null, null, null, Col.Of("#E2E8F0"), false, 1, "icon-cancel", true)),
                    VButton.Primary(
                        "确认",
                        () => _ = SaveAsync(selected),
                        new VButtonOptions("\uE73E", null, 28, null, null, 12, false, null, null, null, null, null, false, 1, "icon-confirm", !string.IsNullOrEmpty(selected)))).Grid(0, 1),
            }).HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Stretch);

        // 弹窗主体内容
        var content = Factories.VStack(12,
            Factories.TextBlock("选择情景图标")
                .FontSize(16).Bold().Foreground(Col.Tt("#1F2937")),
            iconGrid,
            Factories.When(error is not null, () => Factories.TextBlock(error!)
                .FontSize(12).Foreground(Col.Tt("#EF4444")).TextWrapping(Microsoft.UI.Xaml.TextWrapping.Wrap)))
        .Padding(16, 14, 16, 12);

        // Both anchors must be set for the popover; with only one set, the code falls through to
        // the modal card.
        if (Props.AnchorX is not null && Props.AnchorY is not null)
        {
            // The popover repeats the title, grid and error line at smaller sizes and adds an
            // empty 1-high grid as a divider above the shared button row.
            var popoverContent = Factories.Border(
                Factories.VStack(8,
                    Factories.TextBlock("选择情景图标")
                        .FontSize(14).Bold().Foreground(Col.Tt("#1F2937")),
                    iconGrid,
                    Factories.When(error is not null, () => Factories.TextBlock(error!)
                        .FontSize(11).Foreground(Col.Tt("#EF4444")).TextWrapping(Microsoft.UI.Xaml.TextWrapping.Wrap)),
                    Factories.Grid(Array.Empty<GridSize>(), Array.Empty<GridSize>(), Array.Empty<Element>())
                        .Height(1)
                        .Background(Col.Of("#E2E8F0"))
                        .Margin(0, 2, 0, 2),
                    bottomRow)
                .Padding(12, 12, 12, 10))
                .Width(296)
                .Background(Col.Of("#FFFFFF"))
                .CornerRadius(12)
                .BorderBrush(Col.Of("#E2E8F0"))
                .BorderThickness(1)
                .AutomationName("icon-selector-dialog");
            // The anchor values become the top and left margins of a layer aligned to its top-left
            // corner, so they act as offsets from that origin.
            return VPopover.Layer(popoverContent, Props.OnClose, HorizontalAlignment.Left, VerticalAlignment.Top, marginTop: Props.AnchorY.Value, marginLeft: Props.AnchorX.Value, automationName: "icon-selector-mask");
        }

        // In the modal case, bottomRow fills the card's action area in place of a VDialog.Actions
        // pair.
        var card = VDialog.Card("选择情景图标", content, bottomRow, Props.OnClose, new VDialogOptions(380, true, "icon-selector-dialog"));
        return VDialog.Overlay(card, Props.OnClose, automationName: "icon-selector-mask");
    }

    /// <summary>构建单个图标选项卡片。</summary>
    private static Func<GroupIconOption, Element> BuildIconOption(
        string selected, Action<string> setSelected)
    {
        // The method returns a closure so the projection over options can apply it to each one
        // while capturing the current selection and setter.
        return icon =>
        {
            // Matching uses IconClass, the same value sent on confirm, while Value only feeds the
            // automation name.
            var isSelected = icon.IconClass == selected;
            var card = Factories.Border(
                Factories.VStack(spacing: 3,
                    VIcon.Svg(
                        icon.SvgName,
                        24,
                        Col.Tt("#64748B"))
                        .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                        .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center),
                    Factories.TextBlock(icon.Label)
                        .FontSize(12)
                        .Foreground(Col.Tt("#64748B"))
                        .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center))
                    .Padding(6, 6, 6, 5)
                    .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center))
                .Background(Col.Of(isSelected ? "#EFF6FF" : "#FFFFFF"))
                .BorderBrush(Col.Of(isSelected ? "#93C5FD" : "#F1F5F9"))
                .BorderThickness(isSelected ? 1.5 : 1)
                .CornerRadius(8)
                .AutomationName($"icon-option-{icon.Value}");

            // Only unselected cards get a pointer handler, so pressing the highlighted card does
            // nothing.
            if (!isSelected)
            {
                card = card.OnPointerPressed((_, e) =>
                {
                    var point = e.GetCurrentPoint(null);
                    // Presses without the left button held, such as a right click, are ignored.
                    if (!point.Properties.IsLeftButtonPressed)
                        return;
                    setSelected(icon.IconClass);
                });
            }

            return card;
        };
    }
}
