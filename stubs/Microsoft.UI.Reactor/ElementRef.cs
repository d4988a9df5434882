// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
using Microsoft.UI.Xaml;

namespace Microsoft.UI.Reactor.Core;

/// <summary>Points at the native control of an element once it exists; this stand-in creates none, so it stays null.</summary>
public class ElementRef
{
    public FrameworkElement? Current { get; set; }
}

public sealed class ElementRef<T> : ElementRef where T : FrameworkElement
{
    public new T? Current => base.Current as T;
}
