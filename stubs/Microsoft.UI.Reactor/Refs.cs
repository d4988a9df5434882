// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
namespace Microsoft.UI.Reactor.Hooks;

/// <summary>A mutable box kept across renders.</summary>
public sealed class Ref<T>(T current)
{
    public T Current { get; set; } = current;
}
