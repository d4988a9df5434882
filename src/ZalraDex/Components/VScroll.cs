using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml.Controls;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;

/// <summary>
/// ScrollViewer 垂直滚动容器工厂。
/// 视口固定 + 内容溢出时纵向滚动，横向滚动禁用；
/// 仅在调用点按需追加 Width / Padding 等样式。
/// </summary>
public static class VScroll
{
    /// <summary>创建垂直滚动的 ScrollViewer 元素。</summary>
    public static ScrollViewerElement Viewer(Element child) => (Factories.ScrollViewer(child) with
    {
        VerticalScrollMode = ScrollMode.Enabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    }).HorizontalScrollMode(ScrollMode.Disabled);
}
