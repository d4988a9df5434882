/*
 * Builds a popover layer that overlays a positioned card on a transparent, full-size backdrop.
 * Pressing the backdrop or pressing Escape calls onDismiss. The caller keeps the open/closed state
 * and removes the layer in response.
 */
using System;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor;
using Microsoft.UI.Xaml.Input;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;

/// <summary>
/// 气泡浮层容器：透明满铺遮罩（点击 → onDismiss）+ 定位卡片。
/// 透明遮罩 + Esc 关闭 + 气泡卡片定位。
/// hAlign/vAlign + marginTop/Right/Left/Bottom 用于决定弹出位置（如右上 = hAlign=Right, vAlign=Top + marginTop）。
/// </summary>
public static class VPopover
{
    /// <summary>
    /// The margins go to the card in left, top, right, bottom order. For example, hAlign Right,
    /// vAlign Top, marginTop 8 and marginRight 16 place the card 8 below the top edge and 16 in
    /// from the right. When automationName is null, the mask is named "popover-mask".
    /// </summary>
    public static Element Layer(
        Element card, Action onDismiss,
        Microsoft.UI.Xaml.HorizontalAlignment hAlign = Microsoft.UI.Xaml.HorizontalAlignment.Right,
        Microsoft.UI.Xaml.VerticalAlignment vAlign = Microsoft.UI.Xaml.VerticalAlignment.Top,
        double marginTop = 0, double marginRight = 0, double marginLeft = 0, double marginBottom = 0,
        string? automationName = null)
    {
        // backdrop 含 Esc 监听
        // 透明遮罩点击关闭时必须 e.Handled = true，
        // 防止事件穿透到下层重新触发 Toggle（导致「关闭后立刻打开」的回环）。
        var backdrop = VDialog.AttachEscape(
            Factories.Grid(new[] { GridSize.Star(1d) }, new[] { GridSize.Star(1d) })
                .Background(Col.Of("#00FFFFFF"))
                .AutomationName(automationName ?? "popover-mask")
                .OnPointerPressed((_, e) => { e.Handled = true; onDismiss(); }),
            onDismiss);
        // This grid has no row or column definitions, so both children share one cell. The card
        // comes later, so it draws above the backdrop, and presses on the card land on the card
        // rather than on the sibling mask.
        return Factories.Grid(
            Array.Empty<GridSize>(),
            Array.Empty<GridSize>(),
            backdrop,
            card.HAlign(hAlign).VAlign(vAlign).Margin(marginLeft, marginTop, marginRight, marginBottom));
    }
}
