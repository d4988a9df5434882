/*
 * Wraps a child in a Border whose opacity is animated on mount from 1 down to MinOpacity and,
 * through AutoReverse, back to 1. The storyboard is shared with the unmount handler through a
 * captured local so that it can be stopped.
 */
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using static Microsoft.UI.Reactor.ElementExtensions;

namespace ZalraDex.Components;

internal sealed record PulseAreaProps(Element Child, double MinOpacity = 0.5, int DurationMs = 2000);

/// <summary>Container that pulses its Opacity from full to MinOpacity and back on mount.</summary>
internal sealed class PulseArea : Component<PulseAreaProps>
{
    public override Element Render() => Factories.Memo(_ =>
    {
        PulseAreaProps p = Props;
        Storyboard? sb = null;
        return Factories.Border(p.Child)
            .OnMount((FrameworkElement fe) =>
            {
                var anim = PingDot.MakeAnim(fe, "Opacity", 1, p.MinOpacity, new Duration(TimeSpan.FromMilliseconds(p.DurationMs)));
                // AutoReverse doubles the visible cycle: with the default 2000 ms, the fade down
                // takes 2 s and the return takes another 2 s.
                anim.AutoReverse = true;
                sb = new Storyboard();
                sb.Children.Add(anim);
                sb.Begin();
            })
            .OnUnmount((FrameworkElement _) => sb?.Stop());
    }, Props.Child);
}
