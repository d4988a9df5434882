/*
 * Builds a context menu from VMenuItem records. Card stacks one Row per item inside a padded,
 * rounded white Border. Layer hosts that card in VPopover.Layer after wrapping each enabled item's
 * OnClick so the action runs first and onDismiss then closes the menu. When anchorX or anchorY is
 * given, the card aligns left or top on that axis and the value feeds VPopover's offsets;
 * otherwise that axis is centred.
 */
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;

/// <summary>上下文菜单的一项声明。Enabled=false 时灰显、不可点,
/// 并以 Reason 作为提示。</summary>
public sealed record VMenuItem(
  string Text,
  string Glyph,
  string? Color = null,
  bool Enabled = true,
  string? Reason = null,
  Action? OnClick = null,
  string? AutomationName = null);

/// <summary>上下文菜单:菜单底圆角 8 / 项目 6 / 字号 13 / 图标大小 13 /
/// 白底,图标默认 #94A3B8,文字 #334155,禁用 #94A3B8,hover 底色 #F1F5F9。</summary>
public static class VContextMenu
{
  /// <summary>锚点平面层(蒙版 + 定位卡片):项目点击时先执行动作再关菜单。
  /// 给定 anchorX/anchorY 时按左/上对齐并以之为偏移,缺省居中。</summary>
  public static Element Layer(
    IEnumerable<VMenuItem> items,
    Action onDismiss,
    string? automationName = null,
    double width = 180,
    double? anchorX = null,
    double? anchorY = null) =>
    VPopover.Layer(
      Card(items.Select(i => !i.Enabled || i.OnClick == null
          ? i
          : i with { OnClick = () => { i.OnClick!(); onDismiss(); } }),
        automationName, width),
      onDismiss,
      anchorX.HasValue ? HorizontalAlignment.Left : HorizontalAlignment.Center,
      anchorY.HasValue ? VerticalAlignment.Top : VerticalAlignment.Center,
      anchorY ?? 0,
      0,
      anchorX ?? 0,
      0,
      (automationName ?? "context-menu") + "-mask");

  /// <summary>菜单卡片本体(无蒙版/定位,交 VPopover 承载)。</summary>
  public static Element Card(
    IEnumerable<VMenuItem> items,
    string? automationName = null,
    double width = 180) =>
    Border(
      VStack(1, items.Select(i => Row(i, width)).ToArray())).Padding(4)
      .Background(Col.Of("#FFFFFF"))
      .CornerRadius(8)
      .ApplyIf(automationName is not null, e => e.AutomationName(automationName!));

  private static Windows.UI.Color ToColor(string hex)
  {
    var clean = hex.TrimStart('#');
    // An eight-digit value drops its leading pair, and alpha is fixed at 255 below, so "#80F1F5F9"
    // and "#F1F5F9" give the same opaque color; shorter input makes the slicing throw.
    if (clean.Length == 8) clean = clean[2..];
    return ColorHelper.FromArgb(255,
      Convert.ToByte(clean[..2], 16),
      Convert.ToByte(clean.Substring(2, 2), 16),
      Convert.ToByte(clean.Substring(4, 2), 16));
  }

  private static Element Row(VMenuItem item, double width)
  {
    var content = Border(
      HStack(8,
        VIcon.Glyph(item.Glyph, 13, item.Enabled ? Col.Tt(item.Color ?? "#94A3B8") : Col.Tt("#94A3B8")).VAlign(VerticalAlignment.Center),
        TextBlock(item.Text).FontSize(13).Foreground(item.Enabled ? Col.Tt("#334155") : Col.Tt("#94A3B8"))
          .VAlign(VerticalAlignment.Center)
      ).Padding(8, 5, 8, 5).Width(width))
      .Background(Col.Of("#FFFFFF"))
      .CornerRadius(6)
      .ApplyIf(item.AutomationName is not null, e => e.AutomationName(item.AutomationName!));

    // Only disabled rows get a tooltip, and it carries Reason; enabled rows pass null.
    var tipped = content.ToolTip(item.Enabled ? null : item.Reason);

    // Disabled rows get no pointer handlers, so they neither highlight nor respond to clicks.
    if (!item.Enabled) return tipped;

    // hover 底色(rest #FFFFFF ↔ hover #F1F5F9):指针进出时切换 Background。
    var hoverBrush = new SolidColorBrush(ToColor(Col.Of("#F1F5F9")));
    // Both brushes are made once per row and reused on every pointer enter and exit.
    var restBrush = new SolidColorBrush(ToColor(Col.Of("#FFFFFF")));
    return tipped
      .OnPointerEntered((s, _) => { if (s is Microsoft.UI.Xaml.Controls.Border b) b.Background = hoverBrush; })
      .OnPointerExited((s, _) => { if (s is Microsoft.UI.Xaml.Controls.Border b) b.Background = restBrush; })
      .OnPointerPressed((_, ev) =>
      {
        // Only a left-button press fires OnClick, and it fires on press rather than on release.
        if (ev.GetCurrentPoint(null).Properties.IsLeftButtonPressed) item.OnClick?.Invoke();
      });
  }
}
