/*
 * Renders a hidden, non-interactive tinted Border and, from an effect keyed on Online and Key,
 * fades it from 1 to 0 once over 1.8 s. Two refs remember the previous Online and Key so the
 * effect can tell a status change on the same row from a row whose key changed.
 */
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Reactor.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using static Microsoft.UI.Reactor.ElementExtensions;
using static Microsoft.UI.Reactor.GridExtensions;

namespace ZalraDex.Components;

internal sealed record RowFlashProps(bool Online, string Key);

/// <summary>One-shot 1.8 s background flash overlay. Renders a hidden Border tinted
/// green (online) or orange (offline) and starts a single-shot Opacity 1 → 0
/// storyboard when Online changes while Key stays the same.
/// Other re-renders leave the storyboard untouched.</summary>
internal sealed class RowFlash : Component<RowFlashProps>
{
    public override Element Render() => Factories.Memo(ctx =>
    {
        RowFlashProps p = Props;
        ElementRef<Border> flashRef = ctx.UseElementRef<Border>();
        Ref<bool> prevOnline = ctx.UseRef(p.Online);
        Ref<string> prevKey  = ctx.UseRef(p.Key);
        ctx.UseEffect(() =>
        {
            bool keyChanged    = !string.Equals(prevKey.Current, p.Key, StringComparison.Ordinal);
            bool onlineChanged = prevOnline.Current != p.Online;
            // The refs are updated before any early return so that the next run always compares
            // against the latest props.
            prevKey.Current    = p.Key;
            prevOnline.Current = p.Online;
            Border? fe = flashRef.Current;
            // There is no flash on the first run, because both refs start at the current values,
            // and none when Key changed. For example, Key "a" going from offline to online
            // flashes, but Key "a" changing to "b" together with a status flip does not.
            if (fe is null || keyChanged || !onlineChanged) return () => { };
            fe.Opacity = 1;
            var anim = PingDot.MakeAnim(fe, "Opacity", 1, 0,
                new Duration(TimeSpan.FromMilliseconds(1800)), repeat: true);
            // RepeatBehavior(1) sets a single iteration, so the fade runs once.
            anim.RepeatBehavior = new RepeatBehavior(1);
            var sb = new Storyboard();
            sb.Children.Add(anim);
            sb.Begin();
            return () => sb.Stop();
        }, p.Online, p.Key);
        return Factories.Border(Factories.Empty())
            .Background(p.Online ? "#D1FAE5" : "#FFEDD5")
            .Opacity(0)
            .IsHitTestVisible(false)
            .Grid(0, 0, 1, 8)
            .Ref(flashRef);
    }, Props.Online, Props.Key);
}
