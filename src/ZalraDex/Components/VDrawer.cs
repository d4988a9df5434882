using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;
using ZalraDex.Theming;

namespace ZalraDex.Components;

/// <summary>
/// Right-aligned drawer.
///
/// Returns a full-size Grid overlay (mask + right-aligned panel) intended to
/// be composed into an overlay layer.
///
/// Backdrop click calls onDismiss; no ESC keyboard accelerator is attached
/// here (caller can add one via OnMount) — this keeps the drawer
/// focus-agnostic and reusable.
/// </summary>
public static class VDrawer
{
    /// <summary>
    /// Returns a full-size overlay of a mask and a right-aligned panel. Clicking the backdrop calls
    /// onDismiss.
    /// </summary>
    public static Element Layer(Element content, Action onDismiss, double width = 480, string? automationName = null)
    {
        var mask = Factories.Grid([GridSize.Star(1)], [GridSize.Star(1)])
            .Background(Col.Of("#59020617"))
            .AutomationName((automationName ?? "drawer") + "-mask")
            .OnPointerPressed((_, e) =>
            {
                // Marking the press handled stops it from reaching whatever sits beneath the
                // overlay. onDismiss runs on every press, so it should tolerate repeated calls.
                e.Handled = true;
                onDismiss();
            });

        // A caller-supplied name is used as-is here, while the mask gets a "-mask" suffix.
        var panel = Factories.Border(content)
            .Width(width)
            .HAlign(HorizontalAlignment.Right)
            .Background(Col.Of("#FFFFFF"))
            .AutomationName(automationName ?? "drawer-panel");

        // The mask is added first so the panel draws above it. Presses on the panel hit the panel,
        // not the mask.
        return Factories.Grid([GridSize.Star(1)], [GridSize.Star(1)], mask, panel);
    }
}
