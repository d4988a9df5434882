// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.

namespace Microsoft.UI.Reactor.Core;

/// <summary>A class component: <see cref="Render"/> builds its element tree; hook state stays with the instance.</summary>
public abstract class Component
{
    internal RenderContext Context { get; set; } = null!;

    public abstract Element Render();

    internal virtual void SetProps(object? props) { }

    protected (T, Action<T>) UseState<T>(T initial) => Context.UseState(initial);
    protected void UseEffect(Func<Action?> effect, params object?[] deps) => Context.UseEffect(effect, deps);
    protected void UseEffect(Action effect, params object?[] deps) => Context.UseEffect(effect, deps);

    /// <summary>Starts moving the window with the pointer; there is no window in this stand-in.</summary>
    protected Action UseWindowDragMove() => () => { };

    // Factories and modifiers that component code calls by their bare name.
    protected static StackElement VStack(double spacing, params Element?[] children) => Factories.VStack(spacing, children);
    protected static StackElement VStack(params Element?[] children) => Factories.VStack(0, children);
    protected static TextBlockElement TextBlock(string text) => Factories.TextBlock(text);
    protected static BorderElement Border(Element? child) => Factories.Border(child);
    protected static Element When(bool condition, Func<Element> render) => Factories.When(condition, render);
    protected static T FontSize<T>(T e, double value) where T : Element => e.FontSize(value);
    protected static T FontFamily<T>(T e, string value) where T : Element => e.FontFamily(value);
}

/// <summary>A component with props, handed in by <c>Factories.Component&lt;T, TProps&gt;(props)</c>.</summary>
public abstract class Component<TProps> : Component
{
    public TProps Props { get; private set; } = default!;

    /// <summary>Mounted without props, the component gets <typeparamref name="TProps"/> built from its parameters' defaults.</summary>
    internal override void SetProps(object? props)
    {
        if (props is TProps p) Props = p;
        else if (Props is null && typeof(TProps).GetConstructors().FirstOrDefault(c => c.GetParameters().All(a => a.HasDefaultValue)) is { } ctor)
            Props = (TProps)ctor.Invoke(ctor.GetParameters().Select(a => a.DefaultValue).ToArray());
    }
}
