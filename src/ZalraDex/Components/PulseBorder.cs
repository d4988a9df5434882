/*
 * Renders an empty Border with a corner radius and an optional border and background, and runs the
 * same mount-time opacity pulse as PulseArea, stopping it on unmount. The storyboard local stays
 * null until mount, which is why unmount uses a null check.
 */
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using static Microsoft.UI.Reactor.ElementExtensions;

namespace ZalraDex.Components;

/// <summary>
/// Border that pulses once from full opacity to MinOpacity and back on mount. Stops on unmount.
/// Optional fixed Width / Height (0 = inherit from parent).
/// </summary>
internal sealed class PulseBorder : Component<PulseBorderProps>
{
    public override Element Render() => Factories.Memo(_ =>
    {
        PulseBorderProps p = Props;
        Storyboard? storyboard = null;
        Element el = Factories.Border(Factories.Empty())
            .CornerRadius(p.CornerRadius)
            .ApplyIf(p.BorderColor is not null, e => e.BorderBrush(p.BorderColor!).BorderThickness(p.BorderThickness))
            .ApplyIf(p.Background is not null, e => e.Background(p.Background!))
            .OnMount((FrameworkElement fe) =>
            {
                var anim = PingDot.MakeAnim(fe, "Opacity", 1, p.MinOpacity, new Duration(TimeSpan.FromMilliseconds(p.DurationMs)));
                anim.AutoReverse = true;
                storyboard = new Storyboard();
                storyboard.Children.Add(anim);
                storyboard.Begin();
            })
            .OnUnmount((FrameworkElement _) => storyboard?.Stop());
        // Sizing is applied only when at least one dimension is positive, and the other dimension
        // gets NaN, which XAML treats as automatic size. For example, Width 40 with Height 0 gives
        // a 40-wide border whose height comes from layout.
        if (p.Width > 0 || p.Height > 0)
            el = el.Width(p.Width > 0 ? p.Width : double.NaN)
                   .Height(p.Height > 0 ? p.Height : double.NaN);
        return el;
    });
}
