/*
 * Draws a small status dot with a ripple behind it. An 8-pixel circle tinted with the color plus
 * an alpha suffix scales from 0 to 2 while fading from 1 to 0 over 1.5 s, and a 5-pixel solid
 * circle declared after it sits on top unchanged. The effect reaches the ripple's native Border
 * through an element ref, gives it its own centered ScaleTransform and returns a cleanup that
 * stops the storyboard.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Input;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace ZalraDex.Components;

sealed class StateRipple : Component<StateRippleProps>
{
    public override Element Render()
    {
        return Factories.Memo(ctx =>
        {
            var color = Props.Color;
            var rippleRef = ctx.UseElementRef<Border>();

            // 挂载后启动 scale+opacity 动画，60% 不透明度的波纹效果
            ctx.UseEffect(() =>
            {
                var el = rippleRef.Current;
                // Until the ref is attached there is nothing to animate, so the effect returns an
                // empty cleanup.
                if (el is null) return () => { };
                el.RenderTransformOrigin = new Point(0.5, 0.5);
                var scaleT = new ScaleTransform();
                el.RenderTransform = scaleT;
                var d = new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(1500));
                var sb = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
                sb.Children.Add(PingDot.MakeAnim(scaleT, "ScaleX", 0, 2.0, d));
                sb.Children.Add(PingDot.MakeAnim(scaleT, "ScaleY", 0, 2.0, d));
                sb.Children.Add(PingDot.MakeAnim(el, "Opacity", 1.0, 0.0, d));
                sb.Begin();
                return () => sb.Stop();
            });

            return Factories.Grid(
                rows: [GridSize.Star(1)],
                columns: [GridSize.Star(1)],
                children:
                [
                    // 波纹：scale+opacity 动画
                    Factories.Border(Factories.Empty())
                        .Width(8).Height(8)
                        .CornerRadius(4)
                        .Background(color + "99")
                        .Margin(-1.5)
                        .HAlign(HorizontalAlignment.Center)
                        .VAlign(VerticalAlignment.Center)
                        .Ref(rippleRef),
                    // 核心圆点
                    Factories.Border(Factories.Empty())
                        .Width(5).Height(5)
                        .CornerRadius(2.5)
                        .Background(color)
                        .HAlign(HorizontalAlignment.Center)
                        .VAlign(VerticalAlignment.Center),
                ]);
        });
    }
}
