/*
 * Inputs for IconSelectorDialog; setting both anchors switches it to popover placement.
 */
using ZalraDex.Models;

namespace ZalraDex.Pages.Home;

internal sealed record IconSelectorDialogProps(
    GroupItem Data,
    System.Action OnClose,
    System.Action OnSaved,
    double? AnchorX = null,
    double? AnchorY = null);
