using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;

/// <summary>
/// Reusable "dot with a ripple" indicator.
///
/// Draws a solid filled circle plus a filled ripple circle behind it that
/// fades from <see cref="PingOpacity"/> to 0 while scaling from
/// <see cref="ScaleFrom"/> to <see cref="ScaleTo"/>, repeating forever.
/// An optional halo circle can sit between the ripple and the solid dot.
///
/// The animation starts on mount and is stopped on unmount so the
/// storyboard releases its animation frames when the element leaves the tree.
/// </summary>
internal sealed record PingDotProps(
    double Size,
    string PingColor,
    string SolidColor,
    double PingOpacity = 0.75,
    double PingSize = 0,
    int DurationMs = 1000,
    double ScaleFrom = 1.0,
    double ScaleTo = 2.0,
    double HoldFraction = 1.0,
    double HaloSize = 0,
    string HaloColor = null);

internal sealed class PingDot : Component<PingDotProps>
{
    public override Element Render()
    {
        return Memo(_ =>
        {
            var p = Props;
            // Ripple circle behind the solid dot; it scales outward.
            // Size is diameter (Width == Height).
            var ringSize = p.PingSize > 0 ? p.PingSize : p.Size;
            // Set in OnMount and read in OnUnmount. It stays null if unmount happens without a
            // mount, so Stop is skipped.
            Storyboard sb = null;
            // Offset the ring so its centre aligns with the solid dot's centre.
            // Grid children share the same cell, so negative margin centres
            // the taller/wider ring over the shorter solid circle.
            var ringOffset = ringSize > p.Size ? -(ringSize - p.Size) / 2.0 : 0;

            // Halo sits behind the solid circle, centred on it, bigger than it.
            // Order matters: elements render back-to-front inside the Grid cell.
            var haloOffset = p.HaloSize > p.Size ? -(p.HaloSize - p.Size) / 2.0 : 0;

            var children = new List<Element>();

            // ---- Ripple (first child → renders BELOW the fills) -----------
            // OnMount / OnUnmount run on the real FrameworkElement once the
            // visual tree has attached (Mount) or detached (Unmount), which
            // makes them the place to start / stop XAML animations.
            children.Add(
                Border(Empty())
                    .Width(ringSize).Height(ringSize)
                    .CornerRadius(ringSize / 2.0)
                    .Background(p.PingColor)
                    .Opacity(p.PingOpacity)
                    .Margin(ringOffset)
                    .HAlign(HorizontalAlignment.Center)
                    .VAlign(VerticalAlignment.Center)
                .OnMount(fe =>
                {
                    var border = (Microsoft.UI.Xaml.Controls.Border)fe;
                    // Scaling around the centre makes the ring grow evenly in all directions
                    // instead of from the top-left.
                    border.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);

                    // Scale applied via a real ScaleTransform so the
                    // animations target its typed properties.
                    var scale = new ScaleTransform();
                    border.RenderTransform = scale;

                    var dur = new Duration(TimeSpan.FromMilliseconds(p.DurationMs));
                    // Values of 1 or more mean no hold. Anything lower is clamped to at least
                    // 0.05; at 1000 ms, a HoldFraction of 0 still expands over 50 ms.
                    var hold = p.HoldFraction >= 1.0 ? 1.0 : Math.Max(0.05, p.HoldFraction);

                    // ScaleX/Y + Opacity fade are driven via
                    // DoubleAnimationUsingKeyFrames so the expanding phase
                    // can occupy only `HoldFraction` of `DurationMs` — the
                    // ring rests at fully-expanded (Scale=To, Opacity=0)
                    // for the remainder. HoldFraction = 1.0 gives a single
                    // continuous expansion.
                    var storyboard = new Storyboard();
                    storyboard.Children.Add(MakeKeyFrames(scale, "ScaleX", p.ScaleFrom, p.ScaleTo, dur, hold));
                    storyboard.Children.Add(MakeKeyFrames(scale, "ScaleY", p.ScaleFrom, p.ScaleTo, dur, hold));
                    // The animation drives opacity from PingOpacity down to 0 and overrides the
                    // static Opacity set above.
                    storyboard.Children.Add(MakeKeyFrames(border, "Opacity", p.PingOpacity, 0.0, dur, hold));
                    sb = storyboard;

                    storyboard.Begin();
                })
                .OnUnmount(_ => sb?.Stop()));

            // ---- Halo (second child → above ripple, below solid) -----------
            // Only added when HaloSize + HaloColor are both set. Draws a
            // solid-colour circle slightly bigger than the solid dot.
            if (p.HaloSize > 0 && p.HaloColor != null)
            {
                children.Add(
                    Border(Empty())
                        .Width(p.HaloSize).Height(p.HaloSize)
                        .CornerRadius(p.HaloSize / 2.0)
                        .Background(p.HaloColor)
                        .Margin(haloOffset)
                        .HAlign(HorizontalAlignment.Center)
                        .VAlign(VerticalAlignment.Center));
            }

            // ---- Solid dot (third child → topmost) ------------------------
            children.Add(
                Border(Empty())
                    .Width(p.Size).Height(p.Size)
                    .CornerRadius(p.Size / 2.0)
                    .Background(p.SolidColor)
                    .HAlign(HorizontalAlignment.Center)
                    .VAlign(VerticalAlignment.Center));

            // One star row and one star column put every child in the same cell, so they overlap
            // in list order.
            return Grid(
                new[] { GridSize.Star(1) },
                new[] { GridSize.Star(1) },
                children.ToArray());
        });
    }

    // ---- Animation builders ------------------------------------------------

    internal static DoubleAnimation MakeAnim(
        DependencyObject target,
        string path,
        double from,
        double to,
        Duration duration,
        bool ease = true,
        bool repeat = true)
    {
        var a = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = duration,
            RepeatBehavior = repeat ? RepeatBehavior.Forever : new RepeatBehavior(1),
        };
        // The cubic ease-out is used only when ease is true; otherwise the animation is linear.
        if (ease)
            a.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
        Storyboard.SetTarget(a, target);
        Storyboard.SetTargetProperty(a, path);
        return a;
    }

    /// <summary>
    /// Segmented double animation with a hold phase after the transition.
    ///
    /// Segment 1: eased (cubic ease-out) from <paramref name="from"/> to
    ///            <paramref name="to"/> lasting `duration.TimeSpan * hold`.
    /// Segment 2: HOLD at <paramref name="to"/> until `duration.TimeSpan`,
    ///            after which `RepeatBehavior.Forever` wraps it back around.
    ///
    /// `hold` in [0, 1]. 1.0 means "no hold" so the caller can keep one code
    /// path.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames MakeKeyFrames(
        DependencyObject target,
        string path,
        double from,
        double to,
        Duration duration,
        double hold)
    {
        // Each track repeats on its own, so ScaleX, ScaleY and Opacity restart together only
        // because they share the same duration.
        var kf = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        Storyboard.SetTarget(kf, target);
        Storyboard.SetTargetProperty(kf, path);

        // The key at time zero snaps back to from at the start of every cycle.
        kf.KeyFrames.Add(new LinearDoubleKeyFrame
        {
            KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero),
            Value = from,
        });
        // Example: duration 1000 ms and hold 0.6 put this key at 600 ms; the value stays at to
        // until 1000 ms.
        kf.KeyFrames.Add(new EasingDoubleKeyFrame
        {
            KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(duration.TimeSpan.TotalMilliseconds * hold)),
            Value = to,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        });
        // Final key: hold at final value for the remainder of the cycle.
        // Skipped when hold >= 1.0 since the transition already fills it.
        if (hold < 1.0)
        {
            kf.KeyFrames.Add(new LinearDoubleKeyFrame
            {
                KeyTime = KeyTime.FromTimeSpan(duration.TimeSpan),
                Value = to,
            });
        }
        return kf;
    }
}
