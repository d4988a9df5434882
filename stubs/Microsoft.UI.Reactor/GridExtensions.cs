// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
using Microsoft.UI.Reactor.Core;

namespace Microsoft.UI.Reactor;

public static partial class GridExtensions
{
    /// <summary>Places the element in a cell of its parent grid.</summary>
    public static T Grid<T>(this T e, int row = 0, int column = 0, int rowSpan = 1, int colSpan = 1) where T : Element
        => (T)e.With(nameof(Grid), (row, column, rowSpan, colSpan));
}
