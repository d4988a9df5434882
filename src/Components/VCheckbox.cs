/*
 * Builds a themed WinUI CheckBox through the Reactor factories. The given state, change callback
 * and label pass straight to CheckBox, and resource overrides restyle its text, border and checked
 * fill for each pointer state. An automation name is attached only when one is supplied.
 */
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;

/// <summary>复选框:用资源覆盖设定前景与描边色,
/// 勾选态为品牌色实底 + 白色勾。</summary>
public static class VCheckbox
{
  /// <summary>
  /// Top padding shrinks as the font grows so the box lines up with the first text line: fontSize
  /// 14 gives 26.2 - 21 = 5.2, while 18 gives -0.8, which Math.Max clamps to 0.
  /// </summary>
  public static Element Element(bool isChecked, Action<bool> onChanged, string label, double fontSize = 14,
    string? automationName = null) =>
    CheckBox(isChecked, onChanged, label)
      .FontSize(fontSize)
      .Resources(r => r
        .Set("CheckBoxForeground", ThemeTokens.Slate700)
        .Set("CheckBoxForegroundPointerOver", ThemeTokens.Slate700)
        .Set("CheckBoxForegroundPressed", ThemeTokens.Slate700)
        .Set("CheckBoxBorderBrush", ThemeTokens.Slate300)
        .Set("CheckBoxBorderBrushPointerOver", ThemeTokens.Slate400)
        .Set("CheckBoxBorderBrushPressed", ThemeTokens.Slate400)
        // 勾选态:品牌色底 + 白 ✓;hover/按下用品牌色的加深档。
        .Set("CheckBoxCheckBackgroundFillChecked", ThemeTokens.Brand)
        .Set("CheckBoxCheckBackgroundFillCheckedPointerOver", ThemeTokens.BrandHover)
        .Set("CheckBoxCheckBackgroundFillCheckedPressed", ThemeTokens.BrandPressed)
        .Set("CheckBoxCheckGlyphForegroundChecked", Col.Tt("#FFFFFF"))
        .Set("CheckBoxCheckGlyphForegroundCheckedPointerOver", Col.Tt("#FFFFFF"))
        .Set("CheckBoxCheckGlyphForegroundCheckedPressed", Col.Tt("#FFFFFF")))
      // 按字号给出竖直偏移,让方框与文字首行对齐。
      .Padding(8, Math.Max(0, 26.2 - 1.5 * fontSize), 0, 0)
      .ApplyIf(automationName != null, e => e.AutomationName(automationName!));
}
