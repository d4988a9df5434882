using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;

namespace ZalraDex.Components;

/// <summary>
/// Icon helpers. Every icon produced here is hidden from the automation tree.
/// </summary>
public static class VIcon
{
    /// <summary>
    /// Comma-separated fallback: Segoe MDL2 Assets is used where Segoe Fluent Icons is not
    /// installed.
    /// </summary>
    public const string FluentFontFamily = "Segoe Fluent Icons, Segoe MDL2 Assets";

    /// <summary>
    /// Glyph from the Fluent symbol font, rendered as an automation-hidden TextBlock.
    /// </summary>
    public static TextBlockElement Glyph(string glyph, double fontSize = 16, string? color = null)
    {
        var el = Factories.TextBlock(glyph).FontFamily(FluentFontFamily).FontSize(fontSize);
        if (color is not null) el = el.Foreground(color);
        return el.AccessibilityHidden();
    }

    /// <summary>
    /// Renders a local SVG asset. Pass the <c>icon</c> value from
    /// <see cref="SvgIconMap"/> — file name without the .svg extension.
    /// </summary>
    public static ImageElement Svg(string icon, double size, string color, double? opacity = null)
    {
        var el = Factories.Image(GetColoredSvgFile(icon, color))
            .Width(size)
            .Height(size)
            .VAlign(VerticalAlignment.Center)
            .AccessibilityHidden();

        return opacity is { } value ? el.Opacity(value) : el;
    }

    public static Element Prime(string name, double fontSize,
        string? color = null, double? opacity = null)
    {
        // Unknown names throw instead of rendering an empty glyph.
        if (!PrimeIconMap.Codepoints.TryGetValue(name, out var glyph))
            throw new KeyNotFoundException($"PrimeIcon 不存在: {name}");
        var el = Factories.TextBlock(glyph).FontFamily(PrimeFontFamily).FontSize(fontSize)
            .ApplyIf(color is not null, e => e.Foreground(color!))
            .VAlign(VerticalAlignment.Center)
            .AccessibilityHidden();
        return opacity is { } value ? el.Opacity(value) : el;
    }

    public static string PrimeFontFamily
        => "file:///" + PrimeFontPath.Replace(Path.DirectorySeparatorChar, '/') + "#primeicons";

    private static readonly ConcurrentDictionary<string, string> SvgTextCache = new();
    private static readonly object SvgWriteLock = new();
    private static readonly string SvgBaseDir = Path.Combine(AppContext.BaseDirectory, "Assets", "Icons");
    private static readonly string SvgCacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrivivioNew", "icon-cache");
    // Local absolute path to the bundled font file.
    private static readonly string PrimeFontPath =
        Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "primeicons.ttf");

    private static string GetColoredSvgFile(string icon, string color)
    {
        // The '#' is dropped, so "close" with "#1F2937" maps to close-1F2937.svg. "#1F2937" and
        // "1F2937" share one file. The color must be usable in a file name.
        var cacheKey = icon + "-" + color.TrimStart('#');
        var cachedPath = Path.Combine(SvgCacheDir, cacheKey + ".svg");
        // A file written by an earlier run is reused without reading the asset again.
        if (File.Exists(cachedPath)) return cachedPath;

        var basePath = Path.Combine(SvgBaseDir, icon + ".svg");
        // The raw text is cached per icon only, and every ordinal "currentColor" is replaced on
        // each disk-cache miss. A missing asset makes ReadAllText throw.
        var svgText = SvgTextCache.GetOrAdd(icon, _ => File.ReadAllText(basePath))
                                  .Replace("currentColor", color, StringComparison.Ordinal);
        Directory.CreateDirectory(SvgCacheDir);
        // The lock plus the re-check mean concurrent callers in this process write each file once.
        lock (SvgWriteLock)
        {
            if (!File.Exists(cachedPath)) File.WriteAllText(cachedPath, svgText);
        }
        return cachedPath;
    }

    /// <summary>
    /// FontIcon of the given size wrapped as an icon element.
    /// </summary>
    public static Element ButtonIcon(string glyph, double fontSize = 16)
        => Microsoft.UI.Reactor.Factories.Icon(Microsoft.UI.Reactor.Factories.FontIcon(glyph: glyph, fontSize: fontSize));

    /// <summary>
    /// Indeterminate WinUI ProgressRing of the given size, optionally painted with <paramref name="color"/>.
    /// </summary>
    public static Element Spinner(double size = 16, string? color = null)
        => Microsoft.UI.Reactor.Factories.ProgressRing()
                       .Width(size).Height(size)
                       .ApplyIf(color is not null, e => e.Foreground(color!))
                       .AccessibilityHidden();

    /// <summary>
    /// Rotates an icon 360° over 900 ms, repeating, while <paramref name="spinning"/> is true.
    /// Two overloads cover the TextBlock-based and the Image-based icons.
    /// </summary>
    public static Microsoft.UI.Reactor.Core.TextBlockElement Spinning(Microsoft.UI.Reactor.Core.TextBlockElement icon, bool spinning)
        => icon.Set(fe => ConfigureSpin(fe, spinning));

    public static Microsoft.UI.Reactor.Core.ImageElement Spinning(Microsoft.UI.Reactor.Core.ImageElement icon, bool spinning)
        => icon.Set(fe => ConfigureSpin(fe, spinning));

    // Story registry: keyed by the WinUI element so re-applying .Set / re-renders
    // reuse the same storyboard rather than spawning a duplicate.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<
        Microsoft.UI.Xaml.DependencyObject, Microsoft.UI.Xaml.Media.Animation.Storyboard>
        SpinStories = new();

    private static void ConfigureSpin(FrameworkElement fe, bool spinning)
    {
        // A repeated spinning=true keeps the running story. false stops it, unregisters it, and
        // clears the transform.
        if (SpinStories.TryGetValue(fe, out var existing))
        {
            if (spinning) return;
            existing.Stop();
            SpinStories.TryRemove(fe, out _);
            fe.RenderTransform = null;
            return;
        }

        // Nothing is registered and nothing should spin, so there is nothing to undo.
        if (!spinning) return;

        // Rotate around the element's center instead of the implicit (0,0) origin.
        var rotate = new RotateTransform();
        // This replaces any RenderTransform already set on the element.
        fe.RenderTransform = rotate;
        fe.RenderTransformOrigin = new Point(0.5, 0.5);

        var story = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        var anim = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            From = 0,
            To = 360,
            Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(900)),
            RepeatBehavior = new Microsoft.UI.Xaml.Media.Animation.RepeatBehavior
            {
                Type = Microsoft.UI.Xaml.Media.Animation.RepeatBehaviorType.Forever,
            },
        };
        // The target is the RotateTransform itself, so the property path is just "Angle".
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(anim, rotate);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(anim, "Angle");
        story.Children.Add(anim);

        // The story is registered before Begin so the next call finds it and does not start a
        // second one.
        SpinStories[fe] = story;
        story.Begin();
    }
}
