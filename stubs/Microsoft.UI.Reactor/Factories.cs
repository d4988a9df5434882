// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Navigation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Microsoft.UI.Reactor;

/// <summary>Element factories: each builds a plain element record from what it is given.</summary>
public static partial class Factories
{
    public static TextBlockElement TextBlock(string text) => new(text);
    public static ImageElement Image(string source) => new(source);
    public static EmptyElement Empty() => new();
    public static BorderElement Border(Element? child) => new(child);
    public static ButtonElement Button(Element content, Action? onClick = null) => new(content, onClick);
    public static ButtonElement Button(string label, Action? onClick = null) => new(label, onClick);
    public static StackElement VStack(double spacing, params Element?[] children) => new(Orientation.Vertical, spacing, children);
    public static StackElement HStack(double spacing, params Element?[] children) => new(Orientation.Horizontal, spacing, children);
    public static StackElement HStack(params Element?[] children) => new(Orientation.Horizontal, 0, children);
    public static GridElement Grid(GridSize[] columns, GridSize[]? rows = null, params Element?[] children) => new(columns, rows ?? [], children);
    public static GridElement Grid(params Element?[] children) => new([], [], children);
    public static ScrollViewerElement ScrollViewer(Element content) => new(content);
    public static ScrollViewerElement ScrollView(Element content) => new(content);
    public static HyperlinkButtonElement HyperlinkButton(string text, Uri? navigateUri, Action? onClick) => new(new Command { Label = text, Execute = onClick }, navigateUri);
    public static HyperlinkButtonElement HyperlinkButton(Command command) => new(command, null);
    public static FlyoutElement ContentFlyout(Element content, FlyoutPlacementMode placement) => new(content, placement);
    public static ProgressRingElement ProgressRing() => new();
    public static FontIconElement FontIcon(string glyph, string? fontFamily = null, double? fontSize = null) => new(glyph, fontFamily, fontSize);
    public static IconHostElement Icon(FontIconElement icon) => new(icon);
    public static TextBoxElement TextBox(string value = "", Action<string>? onChange = null, string? placeholder = null) => new(value, onChange, placeholder);
    public static PasswordBoxElement PasswordBox(string value = "", Action<string>? onChange = null, string? placeholder = null) => new(value, onChange, placeholder);
    public static CheckBoxElement CheckBox(bool isChecked, Action<bool>? onChanged, string? label = null) => new(isChecked, onChanged, label);
    public static ComboBoxElement ComboBox(IReadOnlyList<string> items, Optional<int> selectedIndex, Action<int>? onSelectionChanged) => new(items, selectedIndex, onSelectionChanged);
    public static ToggleSwitchElement ToggleSwitch(Optional<bool> isOn, Action<bool>? onToggled, string? header = null, string? onContent = null, string? offContent = null) => new(isOn, onToggled, header, onContent, offContent);
    public static RadioButtonElement RadioButton(object? content, Optional<bool> isChecked, Action<bool>? onChecked, string? groupName = null) => new(content, isChecked, onChecked, groupName);

    public static NavigationHostElement NavigationHost<TRoute>(NavigationHandle<TRoute> nav, Func<TRoute, Element> map) => new(map(nav.CurrentRoute));

    /// <summary>The element <paramref name="render"/> builds when <paramref name="condition"/> holds, else nothing.</summary>
    public static Element When(bool condition, Func<Element> render) => condition ? render() : Empty();

    /// <summary>A render function with its own hooks, rendered in place by the host.</summary>
    public static MemoElement Memo(Func<RenderContext, Element> render, params object?[] deps) => new(render, deps);

    public static ComponentElement Component<T>() where T : Component, new() => new(typeof(T), null, () => new T());
    public static ComponentElement Component<T, TProps>(TProps props) where T : Component<TProps>, new() => new(typeof(T), props, () => new T());
}
