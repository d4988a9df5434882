// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
using Microsoft.UI.Reactor.Core;

namespace Microsoft.UI.Reactor.Navigation;

/// <summary>A stack of routes; <see cref="Navigated"/> fires after each change.</summary>
public sealed class NavigationHandle<TRoute>(TRoute initial)
{
    private readonly Stack<TRoute> _back = new();

    public TRoute CurrentRoute { get; private set; } = initial;

    public event Action<NavigationEventArgs<TRoute>>? Navigated;

    public void Navigate(TRoute route)
    {
        _back.Push(CurrentRoute);
        Go(route);
    }

    public void Reset(TRoute route)
    {
        _back.Clear();
        Go(route);
    }

    public void GoBack()
    {
        if (_back.Count > 0) Go(_back.Pop());
    }

    private void Go(TRoute route)
    {
        var from = CurrentRoute;
        CurrentRoute = route;
        Navigated?.Invoke(new NavigationEventArgs<TRoute>(from, route));
    }
}

public sealed record NavigationEventArgs<TRoute>(TRoute From, TRoute To);

public sealed record NavigationTransition(string Kind, TimeSpan Duration)
{
    public static NavigationTransition Fade(TimeSpan duration) => new(nameof(Fade), duration);
}

/// <summary>Shows the element its map builds for the handle's current route.</summary>
public sealed record NavigationHostElement(Element Content) : Element
{
    public NavigationTransition? Transition { get; init; }
    public override IEnumerable<Element> ChildElements => [Content];
}
