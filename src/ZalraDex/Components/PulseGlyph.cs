/*
 * Draws the glyph twice in the same single-cell Grid. The first copy is scaled and faded by a
 * storyboard started on mount. The second copy is declared later, so it is drawn on top and stays
 * still, which makes the moving copy read as a ring spreading out behind it. A captured local lets
 * the unmount handler stop the storyboard.
 */
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using static Microsoft.UI.Reactor.ElementExtensions;

namespace ZalraDex.Components;

internal sealed record PulseGlyphProps(string Glyph, double FontSize, string Color, double PingOpacity = 0.6, int DurationMs = 1000);

/// <summary>A TextBlock glyph with a repeating expanding+fading ping ring behind it.</summary>
internal sealed class PulseGlyph : Component<PulseGlyphProps>
{
    public override Element Render() => Factories.Memo(_ =>
    {
        PulseGlyphProps p = Props;
        Storyboard? sb = null;
        // Overlay both the animating ring TextBlock and a static one in a 1×1 Grid.
        return Factories.Grid([GridSize.Star(1)], [GridSize.Star(1)],
            Factories.TextBlock(p.Glyph).FontSize(p.FontSize).Foreground(p.Color)
                .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
                .OnMount((FrameworkElement fe) =>
                {
                    TextBlock tb = (TextBlock)fe;
                    // Centering the transform origin makes the scale grow outward from the glyph's
                    // middle rather than from its top-left corner.
                    tb.RenderTransformOrigin = new Point(0.5, 0.5);
                    var sc = new ScaleTransform();
                    tb.RenderTransform = sc;
                    Duration dur = new(TimeSpan.FromMilliseconds(p.DurationMs));
                    sb = new Storyboard();
                    // All three animations share one duration, so the copy reaches double size
                    // exactly as its opacity reaches 0; with the defaults, opacity goes from 0.6
                    // to 0 over 1000 ms.
                    sb.Children.Add(PingDot.MakeAnim(sc, "ScaleX", 1.0, 2.0, dur, repeat: true));
                    sb.Children.Add(PingDot.MakeAnim(sc, "ScaleY", 1.0, 2.0, dur, repeat: true));
                    sb.Children.Add(PingDot.MakeAnim(tb, "Opacity", p.PingOpacity, 0.0, dur, repeat: true));
                    sb.Begin();
                })
                .OnUnmount((FrameworkElement _) => sb?.Stop()),
            Factories.TextBlock(p.Glyph).FontSize(p.FontSize).Foreground(p.Color)
                .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center));
    });
}
