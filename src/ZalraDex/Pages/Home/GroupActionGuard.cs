/*
 * Decides whether edit, delete or quit is allowed on a group and, if not, which localized reason
 * to show. DisabledCode runs an ordered list of checks for each action against a
 * GroupActionContext snapshot and returns the first failing code. Evaluate turns that code into an
 * enabled flag plus text through ReasonText. HasPendingCurrentUserNode scans a group's nodes and
 * can supply the context's matching flag.
 */
using ZalraDex.Localization;
using ZalraDex.Models;

namespace ZalraDex.Pages.Home;

internal static class GroupActionGuard
{
    /// <summary>
    /// Reason codes that DisabledCode returns and that ReasonText matches as constant patterns.
    /// </summary>
    public const string WalletInsufficient = "walletInsufficient";
    public const string NotCreator = "notCreator";
    public const string DefaultGroup = "defaultGroup";
    public const string Connected = "connected";
    public const string Processing = "processing";
    public const string AddingDefaultNode = "addingDefaultNode";
    public const string Connecting = "connecting";
    public const string PendingCurrentUserNode = "pendingCurrentUserNode";
    public const string NotMember = "notMember";
    /// <summary>
    /// Any action string other than these three makes DisabledCode return null, so an unknown
    /// action is reported as enabled.
    /// </summary>
    public const string ActionEdit = "edit";
    public const string ActionDelete = "delete";
    public const string ActionQuit = "quit";

    /// <summary>
    /// 判定某操作的禁用原因代码；null 表示可用。
    /// </summary>
    public static string? DisabledCode(string action, GroupItem? item, GroupActionContext c)
    {
        // A null item is disabled for every action with a code that ReasonText does not name, so
        // the text comes from the last arm that matches that action.
        if (item == null) return "missing";
        if (action == ActionEdit)
        {
            // Order sets precedence: a user who is not the creator and has a zero balance gets the
            // wallet reason.
            if (c.WalletValue <= 0) return WalletInsufficient;
            if (!IsCreator(item, c.CurrentUserName)) return NotCreator;
            return null;
        }
        if (action == ActionDelete)
        {
            // The first hit wins, so a default group that is also connected reports DefaultGroup.
            if (c.IsDefaultGroup) return DefaultGroup;
            if (c.IsConnected) return Connected;
            if (c.IsProcessing) return Processing;
            if (c.WalletValue <= 0) return WalletInsufficient;
            if (!IsCreator(item, c.CurrentUserName)) return NotCreator;
            return null;
        }
        if (action == ActionQuit)
        {
            // State blockers come before membership, so a non-member who is still connecting sees
            // Connecting rather than NotMember.
            if (c.IsDefaultGroup) return DefaultGroup;
            if (c.IsAddingDefaultNode) return AddingDefaultNode;
            if (c.IsProcessing) return Processing;
            if (c.IsConnected) return Connected;
            if (c.IsConnecting) return Connecting;
            if (c.HasPendingCurrentUserNode) return PendingCurrentUserNode;
            if (!c.IsCurrentUserInGroup) return NotMember;
            if (c.WalletValue <= 0) return WalletInsufficient;
            return null;
        }
        return null;
    }

    /// <summary>
    /// The Code slot holds the localized reason text, not a reason code, and is empty when the
    /// action is enabled.
    /// </summary>
    public static (bool Enabled, string Code) Evaluate(string action, GroupItem? item, GroupActionContext c)
    {
        var code = DisabledCode(action, item, c);
        return code == null ? (true, string.Empty) : (false, ReasonText(action, code));
    }

    /// <summary>
    /// Ordinal comparison, so the names must match exactly, including case.
    /// </summary>
    public static bool IsCreator(GroupItem item, string currentUserName)
        => string.Equals(item.CreatedBy, currentUserName, StringComparison.Ordinal);

    /// <summary>当前用户在组内存在处理中节点（status != 完成）。</summary>
    public static bool HasPendingCurrentUserNode(GroupItem item, string userName)
    {
        foreach (var node in item.Nodes)
        {
            // A node belongs to the user whether they created it or are named as its user.
            if (!string.Equals(node.CreatedBy, userName, StringComparison.Ordinal)
                && !string.Equals(node.UserName, userName, StringComparison.Ordinal))
                continue;
            // StatusName is preferred over Status, and uppercasing makes the PROCESSING check
            // case-insensitive.
            var status = (node.StatusName ?? node.Status ?? string.Empty).ToUpperInvariant();
            if (status.Contains("PROCESSING")) return true;
            // Otherwise, a numeric id that fits in an int and is not 337 marks the node as
            // pending.
            if (node.StatusId is { ValueKind: System.Text.Json.JsonValueKind.Number } sid
                && sid.TryGetInt32(out var sInt)
                && sInt != 337)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Edit and delete end with catch-all arms that fall back to the notCreator text, and every
    /// other action shares the quit texts.
    /// </summary>
    private static string ReasonText(string action, string code) => (action, code) switch
    {
        (ActionEdit, WalletInsufficient) => I18n.T("homePage.groupActions.editDisabled.walletInsufficient"),
        (ActionEdit, _) => I18n.T("homePage.groupActions.editDisabled.notCreator"),
        (ActionDelete, DefaultGroup) => I18n.T("homePage.groupActions.deleteDisabled.defaultGroup"),
        (ActionDelete, Connected) => I18n.T("homePage.groupActions.deleteDisabled.connected"),
        (ActionDelete, Processing) => I18n.T("homePage.groupActions.deleteDisabled.processing"),
        (ActionDelete, WalletInsufficient) => I18n.T("homePage.groupActions.deleteDisabled.walletInsufficient"),
        (ActionDelete, _) => I18n.T("homePage.groupActions.deleteDisabled.notCreator"),
        (_, DefaultGroup) => I18n.T("homePage.groupActions.quitDisabled.defaultGroup"),
        (_, AddingDefaultNode) => I18n.T("homePage.groupActions.quitDisabled.addingDefaultNode"),
        (_, Processing) => I18n.T("homePage.groupActions.quitDisabled.processing"),
        (_, Connected) => I18n.T("homePage.groupActions.quitDisabled.connected"),
        (_, Connecting) => I18n.T("homePage.groupActions.quitDisabled.connecting"),
        (_, PendingCurrentUserNode) => I18n.T("homePage.groupActions.quitDisabled.pendingCurrentUserNode"),
        (_, NotMember) => I18n.T("homePage.groupActions.quitDisabled.notMember"),
        (_, _) => I18n.T("homePage.groupActions.quitDisabled.walletInsufficient"),
    };
}
