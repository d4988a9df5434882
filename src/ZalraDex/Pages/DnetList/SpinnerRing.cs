/*
 * Draws a 28-pixel round border with a vertical two-stop gradient brush and spins it with a
 * storyboard. Render is memoized on ThemeService.Version. The effect reaches the realized Border
 * through an element ref, gives it a centered RotateTransform, starts the animation and returns a
 * cleanup that stops it. FromHex turns the strings from Col.Of into the gradient's colors.
 */
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Reactor.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Reactive;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;
using Duration = Microsoft.UI.Xaml.Duration;

namespace ZalraDex.Pages.DnetList;

internal sealed record SpinnerRingProps;

/// <summary>
/// A ring spinner (circle with a sky-blue → light slate gradient border).
/// Rotates continuously.
/// </summary>
internal sealed class SpinnerRing : Component<SpinnerRingProps>
{
    public override Element Render() => Memo(ctx =>
    {
        _ = ctx.UseTheme();   // repaint brush when theme toggles
        var ringRef = ctx.UseElementRef<Microsoft.UI.Xaml.Controls.Border>();

        ctx.UseEffect(() =>
        {
            // Until the ref is attached there is no Border to animate, so a no-op cleanup is
            // returned.
            if (ringRef.Current is not { } border)
                return static () => { };

            // Centering the origin makes the rotation pivot on the ring's middle rather than its
            // top-left corner.
            border.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            var rot = new RotateTransform();
            border.RenderTransform = rot;

            var sb = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
            sb.Children.Add(global::ZalraDex.Components.PingDot.MakeAnim(
                rot, "Angle", 0, 360, new Duration(TimeSpan.FromMilliseconds(900))));
            sb.Begin();
            // Stopping in the cleanup keeps the storyboard from driving a transform on a border
            // that has gone.
            return () => sb.Stop();
        });

        // A corner radius of 14, half of the 28 width and height, turns the square border into a
        // circle.
        return Border(Empty()).Width(28).Height(28)
            .CornerRadius(14)
            .BorderBrush(RingBrush())
            .BorderThickness(2.5)
            .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
            .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
            .Ref(ringRef);
    }, ThemeService.Version);

    /// <summary>
    /// A new brush is built each time the memoized render runs.
    /// </summary>
    private static LinearGradientBrush RingBrush()
    {
        // Sky-500 at the top fading to light slate by a quarter of the height.
        var g = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0.5, 0),
            EndPoint = new Windows.Foundation.Point(0.5, 1)
        };
        g.GradientStops.Add(new GradientStop { Color = FromHex(Col.Of("#0EA5E9")), Offset = 0.0 });
        g.GradientStops.Add(new GradientStop { Color = FromHex(Col.Of("#E2E8F0")), Offset = 0.25 });
        return g;
    }

    /// <summary>
    /// Takes six hex digits with alpha fixed at 255, or eight with alpha first; for example
    /// "80FF0000" gives alpha 0x80 and red 0xFF.
    /// </summary>
    private static Windows.UI.Color FromHex(string hex)
    {
        var s = hex.TrimStart('#');
        byte a = 255;
        if (s.Length == 8) { a = Convert.ToByte(s[..2], 16); s = s[2..]; }
        return Windows.UI.Color.FromArgb(a,
            Convert.ToByte(s[..2], 16),
            Convert.ToByte(s[2..4], 16),
            Convert.ToByte(s.Substring(4, 2), 16));
    }
}
