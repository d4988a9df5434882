// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
// Elements are plain records that keep what they were given; no WinUI control is created from them.
using System.Collections.Immutable;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Microsoft.UI.Reactor.Core;

/// <summary>A node of the element tree: what a factory was given plus the modifiers applied to it.</summary>
public abstract record Element
{
    /// <summary>Modifier values by modifier name (Width, Background, OnPointerPressed, ...).</summary>
    public ImmutableDictionary<string, object?> Modifiers { get; init; } = ImmutableDictionary<string, object?>.Empty;

    /// <summary>The elements nested directly in this one.</summary>
    public virtual IEnumerable<Element> ChildElements => [];

    internal Element With(string name, object? value) => this with { Modifiers = Modifiers.SetItem(name, value) };
}

/// <summary>An element backed by a native control of type <typeparamref name="TNative"/>.</summary>
public abstract record Element<TSelf, TNative> : Element where TSelf : Element<TSelf, TNative> where TNative : FrameworkElement
{
    /// <summary>Configures the native control once it exists (never, in this stand-in).</summary>
    public TSelf Set(Action<TNative> configure) => (TSelf)With(nameof(Set), configure);
}

public sealed record EmptyElement : Element;

public sealed record TextBlockElement(string Text) : Element<TextBlockElement, TextBlock>;

public sealed record ImageElement(string Source) : Element<ImageElement, Image>;

public sealed record ButtonElement(object Content, Action? OnClick) : Element<ButtonElement, Button>
{
    public override IEnumerable<Element> ChildElements => Content is Element e ? [e] : [];
}

public sealed record BorderElement(Element? Child) : Element<BorderElement, Border>
{
    public override IEnumerable<Element> ChildElements => Child is null ? [] : [Child];
}

public sealed record StackElement(Orientation Orientation, double Spacing, Element?[] Children) : Element<StackElement, StackPanel>
{
    public override IEnumerable<Element> ChildElements => Children.OfType<Element>();
}

public sealed record GridElement(GridSize[] Columns, GridSize[] Rows, Element?[] Children) : Element<GridElement, Grid>
{
    public override IEnumerable<Element> ChildElements => Children.OfType<Element>();
}

public sealed record ScrollViewerElement(Element Content) : Element<ScrollViewerElement, ScrollViewer>
{
    public ScrollMode VerticalScrollMode { get; init; } = ScrollMode.Enabled;
    public ScrollBarVisibility VerticalScrollBarVisibility { get; init; } = ScrollBarVisibility.Auto;
    public ScrollBarVisibility HorizontalScrollBarVisibility { get; init; } = ScrollBarVisibility.Disabled;
    public override IEnumerable<Element> ChildElements => [Content];
}

public sealed record TextBoxElement(string Value, Action<string>? OnChange, string? Placeholder) : Element<TextBoxElement, TextBox>;

public sealed record PasswordBoxElement(string Value, Action<string>? OnChange, string? Placeholder) : Element<PasswordBoxElement, PasswordBox>;

public sealed record CheckBoxElement(bool IsChecked, Action<bool>? OnChanged, string? Label) : Element<CheckBoxElement, CheckBox>;

public sealed record ComboBoxElement(IReadOnlyList<string> Items, Optional<int> SelectedIndex, Action<int>? OnSelectionChanged) : Element<ComboBoxElement, ComboBox>;

public sealed record ToggleSwitchElement(Optional<bool> IsOn, Action<bool>? OnToggled, string? Header, string? OnContent, string? OffContent) : Element<ToggleSwitchElement, ToggleSwitch>;

public sealed record RadioButtonElement(object? Content, Optional<bool> IsChecked, Action<bool>? OnChecked, string? GroupName) : Element<RadioButtonElement, RadioButton>;

public sealed record ProgressRingElement : Element<ProgressRingElement, ProgressRing>;

public sealed record FontIconElement(string Glyph, string? FontFamily, double? FontSize) : Element<FontIconElement, FontIcon>;

public sealed record IconHostElement(FontIconElement Icon) : Element<IconHostElement, FontIcon>
{
    public override IEnumerable<Element> ChildElements => [Icon];
}

public sealed record HyperlinkButtonElement(Command Command, Uri? NavigateUri) : Element<HyperlinkButtonElement, HyperlinkButton>;

/// <summary>A flyout shown from the element it is attached to.</summary>
public sealed record FlyoutElement(Element Content, FlyoutPlacementMode Placement) : Element;

/// <summary>A labelled action.</summary>
public sealed class Command
{
    public string? Label { get; init; }
    public Action? Execute { get; init; }
}

public sealed record EllipseElement(Brush? Fill, Brush? Stroke, double? StrokeThickness) : Element<EllipseElement, Ellipse>
{
    public static EllipseElement Ellipse(Brush? fill, Brush? stroke = null, double? thickness = null) => new(fill, stroke, thickness);
}

public sealed record PathElement : Element<PathElement, Microsoft.UI.Xaml.Shapes.Path>
{
    public string? PathDataString { get; init; }
    public Brush? Fill { get; init; }
    public Brush? Stroke { get; init; }
    public double StrokeThickness { get; init; }
    public PenLineJoin StrokeLineJoin { get; init; }
    public double[]? StrokeDashes { get; init; }

    public PathElement StrokeDashArray(params double[] dashes) => this with { StrokeDashes = dashes };
}

/// <summary>A component of type <see cref="Type"/> to mount at this place of the tree.</summary>
public sealed record ComponentElement(Type Type, object? Props, Func<Component> Create) : Element;

/// <summary>A render function with its own hooks, rendered in place.</summary>
public sealed record MemoElement(Func<RenderContext, Element> Render, object?[] Deps) : Element;
