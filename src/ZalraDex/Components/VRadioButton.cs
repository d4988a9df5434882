/*
 * Renders one radio button from an immutable options record and reskins the default WinUI radio
 * template through theme resource overrides. The checked state comes from IsChecked in the record,
 * and OnChecked reports user changes back to the caller. Buttons that share the same GroupName are
 * mutually exclusive under standard WinUI radio grouping.
 */
using System;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;

/// <summary>VRadio 的不可变选项：单选组内一项。</summary>
public sealed record VRadioOptions(string Content, bool IsChecked, Action<bool> OnChecked, string GroupName);

/// <summary>
/// 单选按钮：由 Reactor `RadioButton` 默认渲染，跟随 WinUI 资源换皮：
/// 文字色为 Slate700，外环选中态换成项目 `Brand*`（primary 蓝），选中圆点为白色。
/// </summary>
public static class VRadio
{
    /// <summary>
    /// The resource overrides are scoped to this button alone, so other radios in the app keep the
    /// default theme. Setting the same colour for each pointer state (normal, over, pressed) keeps
    /// the text and glyph from changing on hover. The Content text doubles as the automation name,
    /// so screen readers announce the visible label.
    /// </summary>
    public static Element Element(VRadioOptions o) =>
        Factories.RadioButton(o.Content, Optional<bool>.Of(o.IsChecked), o.OnChecked, o.GroupName)
            .FontSize(14.0)
            .Resources(r => r
                // 文字色：常态与选中态均为 slate-700
                .Set("RadioButtonForeground", ThemeTokens.Slate700)
                .Set("RadioButtonForegroundPointerOver", ThemeTokens.Slate700)
                .Set("RadioButtonForegroundPressed", ThemeTokens.Slate700)
                .Set("RadioButtonForegroundChecked", ThemeTokens.Slate700)
                // 外环选中态：常态 / hover / pressed
                .Set("RadioButtonOuterEllipseCheckedStroke", ThemeTokens.Brand)
                .Set("RadioButtonOuterEllipseCheckedFill", ThemeTokens.Brand)
                .Set("RadioButtonOuterEllipseCheckedStrokePointerOver", ThemeTokens.BrandHover)
                .Set("RadioButtonOuterEllipseCheckedFillPointerOver", ThemeTokens.BrandHover)
                .Set("RadioButtonOuterEllipseCheckedStrokePressed", ThemeTokens.BrandPressed)
                .Set("RadioButtonOuterEllipseCheckedFillPressed", ThemeTokens.BrandPressed)
                // 内部选中圆点字色设为白色
                .Set("RadioButtonCheckGlyphForegroundChecked", Col.Tt("#FFFFFF"))
                .Set("RadioButtonCheckGlyphForegroundCheckedPointerOver", Col.Tt("#FFFFFF"))
                .Set("RadioButtonCheckGlyphForegroundCheckedPressed", Col.Tt("#FFFFFF")))
            .AutomationName(o.Content);
}
