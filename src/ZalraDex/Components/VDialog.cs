/*
 * Builds the parts of a modal dialog. Overlay puts a full-size translucent mask under a card in
 * one grid cell. Card stacks a title header, the body and a padded footer inside a centered white
 * border of fixed width. When onClose is given, Card also attaches an Escape handler. Actions
 * builds the cancel and primary button row that is usually passed in as the footer.
 */
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.UI;
using ZalraDex.Theming;

namespace ZalraDex.Components;

public static class VDialog
{
    static string Border200 => Col.Of("#E2E8F0");

    public static Element Overlay(Element card, Action? onMaskPress = null, string? automationName = null)
    {
        var mask = Factories.Grid([GridSize.Star(1)], [GridSize.Star(1)])
            .Background(Col.Of("#59020617"))
            .AutomationName(automationName ?? "dialog-mask")
            .OnPointerPressed((_, e) =>
            {
                // Marking the press handled stops it from bubbling to ancestor elements. The mask
                // still absorbs the press when onMaskPress is null.
                e.Handled = true;
                onMaskPress?.Invoke();
            });
        // Both children share the single star cell. The card is added after the mask, so it draws
        // on top and receives its own presses.
        return Factories.Grid([GridSize.Star(1)], [GridSize.Star(1)], mask, card);
    }

    public static Element Card(
        string title,
        Element body,
        Element footer,
        Action? onClose = null,
        VDialogOptions? o = null)
    {
        o ??= new VDialogOptions();
        // The title column takes the remaining width and the close column sizes to its button. The
        // button appears only when o.Closable is true and onClose is not null.
        var head = Factories.Border(
            Factories.Grid(
                    [GridSize.Star(1), GridSize.Auto],
                    [GridSize.Auto],
                    Factories.TextBlock(title).FontSize(20).Bold().Foreground(Col.Tt("#0F172A")).VAlign(VerticalAlignment.Center).Grid(row: 0, column: 0),
                    Factories.When(o.Closable && onClose is not null, () =>
                        VButton.Ghost("\uE8BB", onClose, new VButtonOptions(
                            FontSize: 13,
                            Foreground: "#64748B",
                            AutomationName: "dialog-close"))
                    ).Grid(row: 0, column: 1))
                .Padding(20, 12, 12, 10));
        var card = Factories.Border(
                Factories.VStack(0, head, body, Factories.Border(footer).Padding(8, 12, 20, 20)))
            .Width(o.Width)
            .HAlign(HorizontalAlignment.Center)
            .VAlign(VerticalAlignment.Center)
            .CornerRadius(6)
            .Background(Col.Of("#FFFFFF"));
        // Both modifiers are conditional; ApplyIf keeps the chain unbroken.
        return card
            .ApplyIf(o.AutomationName is not null, e => e.AutomationName(o.AutomationName!))
            .ApplyIf(onClose is not null, e => AttachEscape(e, onClose!));
    }

    internal static Element AttachEscape(Element element, Action onEscape)
    {
        return element.OnMount(ui =>
        {
            // If the mounted object is not a UIElement, no accelerator is added and Escape does
            // nothing.
            if (ui is not UIElement uiElement) return;
            var accel = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Escape };
            accel.Invoked += (_, args) =>
            {
                // Handling the event stops further processing of the same key press.
                args.Handled = true;
                onEscape();
            };
            uiElement.KeyboardAccelerators.Add(accel);
        });
    }

    public static Element Label(string text)
        => Factories.TextBlock(text).FontSize(14).SemiBold().Foreground(Col.Tt("#334155"));

    public static Element Actions(
        Action onCancel, string cancelText,
        Action onPrimary, string primaryText,
        bool primaryLoading = false, bool primaryEnabled = true,
        string? cancelAutomation = null, string? primaryAutomation = null)
    {
        var cancel = VButton.Secondary(cancelText, onCancel,
            new VButtonOptions(AutomationName: cancelAutomation));
        var primary = VButton.Primary(primaryText, onPrimary,
            new VButtonOptions(Loading: primaryLoading, IsEnabled: primaryEnabled,
                AutomationName: primaryAutomation));
        // The primary button sits to the right of cancel with an 8 px gap, and the row is
        // right-aligned.
        return Factories.HStack(8, cancel, primary).HAlign(HorizontalAlignment.Right);
    }
}
