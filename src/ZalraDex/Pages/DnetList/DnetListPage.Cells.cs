using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Elements;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Services;
using ZalraDex.Theming;
using ZalraDex.Stores;
using WinRT;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.GridExtensions;
using static Microsoft.UI.Reactor.ElementExtensions;
using ZalraDex.App;
using ZalraDex.Components;

namespace ZalraDex.Pages.DnetList;

internal sealed partial class DnetListPage : Component<DnetListProps>
{
    /// <summary>
    /// 筛选器的单个小标签 Chip:文字 + 尾部 ✕(清空)按钮,点击 ✕ 调用 clear。
    /// 该 ✕ 是叶子指针元素,需自行 Handled。
    /// </summary>
    internal static Element Chip(string label, Action clear)
        => Border(
            HStack(4, FontSize(TextBlock(label), 12).Foreground(Slate600).VAlign(VerticalAlignment.Center),
                // ✕:叶子元素(纯 icon,非 Button)必须自行 Handled,否则事件冒泡到父元素。
                FontSize(FontFamily(TextBlock("\uE711"), "Segoe Fluent Icons, Segoe MDL2 Assets"), 11)
                    .Foreground(Slate400).VAlign(VerticalAlignment.Center)
                    .OnPointerPressed((_, e) => { e.Handled = true; clear(); }))
               .HAlign(HorizontalAlignment.Left))
            .Background(Slate100).CornerRadius(4).Padding(7, 2, 7, 2).VAlign(VerticalAlignment.Center);

    /// <summary>列标题单元格(grid column,不带排序)。</summary>
    internal static Element HCell(string text, int col)
        => TextBlock(text).FontSize(13).SemiBold().Foreground(Slate500)
            .Grid(column: col, row: 0).VAlign(VerticalAlignment.Center);

    /// <summary>可排序列标题:文本 + 排序按钮(isOpen 时高亮),点击调用 toggle。</summary>
    internal static Element HSortCell(string text, int col, bool isOpen, Action toggle, string? tip = null)
        => HStack(4,
              HStack(4,
                  TextBlock(text).FontSize(13).SemiBold().Foreground(Slate500).VAlign(VerticalAlignment.Center),
                  // 可选的说明图标 ⓘ,悬停显示 tip;tip 为空时不渲染。
                  string.IsNullOrEmpty(tip) ? Empty()
                      : FontSize(FontFamily(TextBlock("\uE9CE"), "Segoe Fluent Icons, Segoe MDL2 Assets"), 11)
                          .Foreground(Slate400).VAlign(VerticalAlignment.Center).ToolTip(tip))
              .VAlign(VerticalAlignment.Center),
              Border(
                  FontSize(
                      FontFamily(
                          TextBlock("\uE71E"),
                          "Segoe Fluent Icons, Segoe MDL2 Assets"),
                      10)
                      .Foreground(isOpen ? Sky700 : Slate400)
                      .HAlign(HorizontalAlignment.Center)
                      .VAlign(VerticalAlignment.Center))
                  .Background(isOpen ? Sky50Light : "Transparent")
                  .CornerRadius(3)
                  .Padding(3, 1, 3, 1)
                  .VAlign(VerticalAlignment.Center)
                  .OnPointerPressed((_, e) => { e.Handled = true; toggle(); }))
        .Grid(column: col, row: 0).VAlign(VerticalAlignment.Center);
}
