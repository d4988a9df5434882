// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
// Modifiers keep the element's static type and record their value under their own name.
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace Microsoft.UI.Reactor;

public static partial class ElementExtensions
{
    private static T W<T>(T e, string name, object? value) where T : Element => (T)e.With(name, value);

    public static T Width<T>(this T e, double value) where T : Element => W(e, nameof(Width), value);
    public static T Height<T>(this T e, double value) where T : Element => W(e, nameof(Height), value);
    public static T MinWidth<T>(this T e, double value) where T : Element => W(e, nameof(MinWidth), value);
    public static T MaxWidth<T>(this T e, double value) where T : Element => W(e, nameof(MaxWidth), value);
    public static T MinHeight<T>(this T e, double value) where T : Element => W(e, nameof(MinHeight), value);
    public static T MaxHeight<T>(this T e, double value) where T : Element => W(e, nameof(MaxHeight), value);
    public static T Margin<T>(this T e, double all) where T : Element => W(e, nameof(Margin), (all, all, all, all));
    public static T Margin<T>(this T e, double left = 0, double top = 0, double right = 0, double bottom = 0) where T : Element => W(e, nameof(Margin), (left, top, right, bottom));
    public static T Padding<T>(this T e, double all) where T : Element => W(e, nameof(Padding), (all, all, all, all));
    public static T Padding<T>(this T e, double horizontal, double vertical) where T : Element => W(e, nameof(Padding), (horizontal, vertical, horizontal, vertical));
    public static T Padding<T>(this T e, double left, double top, double right, double bottom) where T : Element => W(e, nameof(Padding), (left, top, right, bottom));

    /// <summary>Colours are kept as given: a "#RRGGBB"/"#AARRGGBB"/named string or a brush.</summary>
    public static T Background<T>(this T e, object? color) where T : Element => W(e, nameof(Background), color);
    public static T Foreground<T>(this T e, object? color) where T : Element => W(e, nameof(Foreground), color);
    public static T BorderBrush<T>(this T e, object? color) where T : Element => W(e, nameof(BorderBrush), color);
    public static T BorderThickness<T>(this T e, double all) where T : Element => W(e, nameof(BorderThickness), (all, all, all, all));
    public static T BorderThickness<T>(this T e, double left, double top, double right, double bottom) where T : Element => W(e, nameof(BorderThickness), (left, top, right, bottom));
    public static T CornerRadius<T>(this T e, double all) where T : Element => W(e, nameof(CornerRadius), (all, all, all, all));
    public static T CornerRadius<T>(this T e, double topLeft, double topRight, double bottomRight, double bottomLeft) where T : Element => W(e, nameof(CornerRadius), (topLeft, topRight, bottomRight, bottomLeft));

    public static T FontSize<T>(this T e, double value) where T : Element => W(e, nameof(FontSize), value);
    public static T FontWeight<T>(this T e, global::Windows.UI.Text.FontWeight value) where T : Element => W(e, nameof(FontWeight), value);
    public static T FontFamily<T>(this T e, string value) where T : Element => W(e, nameof(FontFamily), value);
    public static T Bold<T>(this T e) where T : Element => e.FontWeight(new global::Windows.UI.Text.FontWeight { Weight = 700 });
    public static T SemiBold<T>(this T e) where T : Element => e.FontWeight(new global::Windows.UI.Text.FontWeight { Weight = 600 });
    public static T TextWrapping<T>(this T e, TextWrapping value) where T : Element => W(e, nameof(TextWrapping), value);
    public static T TextTrimming<T>(this T e, TextTrimming value) where T : Element => W(e, nameof(TextTrimming), value);
    public static T TextAlignment<T>(this T e, TextAlignment value) where T : Element => W(e, nameof(TextAlignment), value);
    public static T TextDecorations<T>(this T e, global::Windows.UI.Text.TextDecorations value) where T : Element => W(e, nameof(TextDecorations), value);
    public static T CharacterSpacing<T>(this T e, int value) where T : Element => W(e, nameof(CharacterSpacing), value);
    public static T MaxLines<T>(this T e, int value) where T : Element => W(e, nameof(MaxLines), value);

    public static T HAlign<T>(this T e, HorizontalAlignment value) where T : Element => W(e, nameof(HAlign), value);
    public static T VAlign<T>(this T e, VerticalAlignment value) where T : Element => W(e, nameof(VAlign), value);

    public static T HorizontalAlignment<T>(this T e, HorizontalAlignment value) where T : Element => W(e, nameof(HAlign), value);
    public static T HorizontalContentAlignment<T>(this T e, HorizontalAlignment value) where T : Element => W(e, nameof(HorizontalContentAlignment), value);
    public static T VerticalContentAlignment<T>(this T e, VerticalAlignment value) where T : Element => W(e, nameof(VerticalContentAlignment), value);
    public static ScrollViewerElement HorizontalScrollMode(this ScrollViewerElement e, ScrollMode value) => W(e, nameof(HorizontalScrollMode), value);

    public static T Opacity<T>(this T e, double value) where T : Element => W(e, nameof(Opacity), value);
    public static T IsEnabled<T>(this T e, bool value) where T : Element => W(e, nameof(IsEnabled), value);
    public static T IsVisible<T>(this T e, bool value) where T : Element => W(e, nameof(IsVisible), value);
    public static T IsReadOnly<T>(this T e, bool value) where T : Element => W(e, nameof(IsReadOnly), value);
    public static T PasswordRevealMode<T>(this T e, PasswordRevealMode value) where T : Element => W(e, nameof(PasswordRevealMode), value);
    public static T RequestedTheme<T>(this T e, ElementTheme value) where T : Element => W(e, nameof(RequestedTheme), value);
    public static T IsHitTestVisible<T>(this T e, bool value) where T : Element => W(e, nameof(IsHitTestVisible), value);
    public static T AutomationName<T>(this T e, string value) where T : Element => W(e, nameof(AutomationName), value);
    public static T AccessibilityHidden<T>(this T e) where T : Element => W(e, nameof(AccessibilityHidden), true);
    public static T ToolTip<T>(this T e, string? text, PlacementMode? placement = null) where T : Element => W(e, nameof(ToolTip), (text, placement));
    public static T WithFlyout<T>(this T e, FlyoutElement flyout) where T : Element => W(e, nameof(WithFlyout), flyout);

    /// <summary>Theme resources for the native control, kept as the builder callback.</summary>
    public static T Resources<T>(this T e, Action<ResourceBuilder> build) where T : Element => W(e, nameof(Resources), build);

    public static T OnPointerPressed<T>(this T e, Action<object, PointerRoutedEventArgs> handler) where T : Element => W(e, nameof(OnPointerPressed), handler);
    public static T OnPointerEntered<T>(this T e, Action<object, PointerRoutedEventArgs> handler) where T : Element => W(e, nameof(OnPointerEntered), handler);
    public static T OnPointerExited<T>(this T e, Action<object, PointerRoutedEventArgs> handler) where T : Element => W(e, nameof(OnPointerExited), handler);

    public static T OnKeyDown<T>(this T e, Action<object, KeyRoutedEventArgs> handler) where T : Element => W(e, nameof(OnKeyDown), handler);

    /// <summary>Runs with the native control once it is attached (never, in this stand-in).</summary>
    public static T OnMount<T>(this T e, Action<FrameworkElement> onMount) where T : Element => W(e, nameof(OnMount), onMount);
    public static T OnUnmount<T>(this T e, Action<FrameworkElement> onUnmount) where T : Element => W(e, nameof(OnUnmount), onUnmount);

    /// <summary>Points <paramref name="target"/> at the native control once it exists (never, in this stand-in).</summary>
    public static T Ref<T>(this T e, ElementRef target) where T : Element => W(e, nameof(Ref), target);
}

/// <summary>Collects theme-resource overrides as key/value pairs.</summary>
public sealed class ResourceBuilder
{
    public Dictionary<string, object?> Values { get; } = new();

    public ResourceBuilder Set(string key, object? value)
    {
        Values[key] = value;
        return this;
    }
}
