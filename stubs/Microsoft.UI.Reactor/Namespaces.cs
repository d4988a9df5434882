// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
// Namespaces the project's files import; each holds what its importers use (or only this marker).
namespace Microsoft.UI.Reactor.Elements { internal static class NamespaceMarker { } }
namespace Microsoft.UI.Reactor.Input { internal static class NamespaceMarker { } }
namespace Microsoft.UI.Reactor.Widgets { internal static class NamespaceMarker { } }
namespace Microsoft.UI.Reactor.Routing { internal static class NamespaceMarker { } }
namespace Microsoft.UI.Reactor.Lifecycle { internal static class NamespaceMarker { } }
namespace Microsoft.UI.Reactor.Bindings { internal static class NamespaceMarker { } }
namespace Microsoft.UI.Reactor
{
    public static partial class Colors { }

    public enum BackdropKind { Mica, MicaAlt }

    public static partial class BackdropExtensions
    {
        /// <summary>The window backdrop to draw behind the element.</summary>
        public static T Backdrop<T>(this T e, BackdropKind kind) where T : Core.Element => (T)e.With(nameof(Backdrop), kind);
    }
}
