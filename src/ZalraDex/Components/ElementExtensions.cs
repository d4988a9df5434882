using Microsoft.UI.Reactor.Core;

namespace ZalraDex.Components;

/// <summary>
/// Small styling/grid conveniences used by the components.
/// </summary>
public static class ElementExtensions
{
    /// <summary>
    /// Applies <paramref name="apply"/> only when <paramref name="condition"/> holds —
    /// mirrors React's <c>cond ? element.apply(...) : element</c> ternaries (the Element
    /// styling extensions return new elements, so a conditional modifier must branch).
    /// </summary>
    public static Element ApplyIf(this Element element, bool condition, System.Func<Element, Element> apply)
        => condition ? apply(element) : element;
}
