/*
 * Renders two side-by-side choice cards (institutions, then the roles of the chosen institution)
 * with Back and Next buttons beneath them. The selection is kept as two indices in component
 * state, and picking an institution resets the role index to 0. When the indices are turned into
 * items they are clamped to the list bounds, and an empty list yields null. Next writes the
 * resolved institution and role into the user service and then calls OnDone, but does nothing
 * unless both resolve. Rows respond only to left-button presses.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ZalraDex.App;
using ZalraDex.Components;
using ZalraDex.Theming;
using ZalraDex.Models;
using ZalraDex.Localization;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.Login;

using Services = ZalraDex.App.Services;

internal sealed class OrganizationPanel : Component<OrganizationProps>
{
    public override Element Render()
    {
        var insts = Props.Data.Institutions;
        var (instIndex, setInstIndex) = UseState(0);
        var (roleIndex, setRoleIndex) = UseState(0);

        // Clamping means an index past the end picks the last entry: with instIndex 3 and two
        // institutions, Math.Min(3, 1) gives 1, the second one.
        var currentInst = insts.Count > 0
            ? insts[Math.Min(instIndex, insts.Count - 1)]
            : null;
        // With no institution the role list is empty, so the role card shows its empty text and
        // currentRole stays null.
        var roles = currentInst?.Roles ?? [];
        var currentRole = roles.Count > 0
            ? roles[Math.Min(roleIndex, roles.Count - 1)]
            : null;

        return VStack(0,
            HStack(12,
                // Column 1: organization
                OrgCard(
                    I18n.T("org.organization"),
                    I18n.T("org.chooseOrganization"),
                    insts.Select((inst, i) => (inst.PartyGroupName ?? $"#{i + 1}", i == instIndex)).ToList(),
                    i =>
                    {
                        // The role index is reset because the new institution has its own role
                        // list, and the old position may not exist in it.
                        setInstIndex(i);
                        setRoleIndex(0);
                    },
                    I18n.T("org.empty"),
                    "org-inst")
                .Width(247.44),
                // Column 2: role
                OrgCard(
                    I18n.T("org.identity"),
                    I18n.T("org.chooseIdentity"),
                    roles.Select((role, i) =>
                        (role.RoleTypeName ?? $"#{i + 1}", i == roleIndex)).ToList(),
                    setRoleIndex,
                    I18n.T("org.empty"),
                    "org-role")
                .Width(316.56)
            ),
            Grid([GridSize.Auto, GridSize.Star(1)], [],
                VButton.Default(I18n.T("org.back"), Props.OnBack,
                    new VButtonOptions("\uE72B", null, 36, 160, null, 14, false,
                        null, null, null, null, null, false, 1, "org-back", true))
                    .Grid(0, 0),
                VButton.Primary(I18n.T("org.next"), () =>
                    {
                        // Both must resolve, so Next is a no-op while either list is empty.
                        if (currentInst == null || currentRole == null)
                            return;
                        Services.Users.Update(u =>
                        {
                            // A fresh Institution holding only the id and name is stored, not the
                            // selected entry with its role list.
                            u.Institution = new Institution
                            {
                                PartyGroupId = currentInst.PartyGroupId,
                                PartyGroupName = currentInst.PartyGroupName,
                            };
                            // The single selected role object is assigned to Roles.
                            u.Roles = currentRole;
                        });
                        // OnDone runs only after the user update has been applied.
                        Props.OnDone();
                    },
                    new VButtonOptions("\uE76B", null, 36, null, 6, 14, true,
                        null, null, null, null, null, false, 1, "org-next", true))
                    .HAlign(HorizontalAlignment.Stretch)
                    .Grid(0, 1))
        ).Margin(0, 24, 0, 0)
         .Padding(0, 16, 0, 16);
    }

    /// <summary>
    /// Builds a titled card with a hint line and one row per item. Row i calls onPick(i) and gets
    /// the automation name prefix-i (for example "org-inst-0"). An empty item list becomes a single
    /// faded text line instead.
    /// </summary>
    private static Element OrgCard(string title, string chooseHint,
        List<(string Label, bool Selected)> items,
        Action<int> onPick, string empty, string prefix)
    {
        var rows = items.Count == 0
            ? new Element[] { TextBlock(empty).FontSize(12).Opacity(0.4) }
            : items.Select((item, i) =>
                ChoiceRow(item.Label, item.Selected,
                    () => onPick(i), $"{prefix}-{i}")).ToArray();

        return Border(
            VStack(12,[
                Border(
                    TextBlock(title).FontSize(12).Foreground(Col.Tt("#075985"))
                        .HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Center))
                    .Height(32)
                    .Padding(16, 0, 16, 0)
                    .Background(Col.Of("#E2E8F0"))
                    .CornerRadius(6),
                TextBlock(chooseHint).FontSize(10).Foreground(Col.Tt("#6B7280")),
                VStack(8, rows).VAlign(VerticalAlignment.Top)
            ]))
            .Padding(12, 10, 12, 12)
            .Background(Col.Of("#FFFFFF"))
            .CornerRadius(8)
            .BorderBrush(Col.Of("#E2E8F0"))
            .BorderThickness(1);
    }

    /// <summary>
    /// A selected row changes the text colour, background and border, and shows the filled dot.
    /// </summary>
    private static Element ChoiceRow(string label, bool selected, Action pick, string automationName) =>
        Grid([GridSize.Star(1), GridSize.Auto], [],
            TextBlock(label).FontSize(14)
                .Foreground(selected ? Col.Tt("#075985") : Col.Tt("#0F172A"))
                .VAlign(VerticalAlignment.Center).Grid(0, 0),
            RadioDot(selected).VAlign(VerticalAlignment.Center).Grid(0, 1))
        .Padding(10, 0, 10, 0)
        .Height(40)
        .Background(selected ? Col.Of("#F0F9FF") : Col.Of("#FFFFFF"))
        .CornerRadius(8)
        .BorderBrush(Col.Of(selected ? "#0C4A6E" : "#E2E8F0"))
        .BorderThickness(1)
        .OnPointerPressed((_, e) =>
        {
            // Only a left-button press selects. Other buttons and touches without the left-button
            // flag are ignored.
            if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                pick();
        })
        .AutomationName(automationName);

    /// <summary>
    /// Draws a 16-pixel ring. The 12-pixel filled centre is added only when selected is true.
    /// </summary>
    private static Element RadioDot(bool selected) =>
        Border(When(selected, () =>
            Border(TextBlock(string.Empty))
                .Width(12)
                .Height(12)
                .CornerRadius(6)
                .Background(Col.Of("#075985"))
                .HAlign(HorizontalAlignment.Center)
                .VAlign(VerticalAlignment.Center)))
        .Width(16)
        .Height(16)
        .CornerRadius(8)
        .BorderBrush(Col.Of("#075985"))
        .BorderThickness(1.5);
}
