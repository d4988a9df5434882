/*
 * Renders a context menu with edit, delete and quit entries for a group item. Each entry gets its
 * own permission flag and reason text, and its callback is wired only when that flag is set.
 * Closing is delegated to OnClose, and AnchorX and AnchorY pass an optional position to
 * VContextMenu.Layer.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using ZalraDex.Components;

namespace ZalraDex.Pages.Home;

/// <summary>分组操作白底菜单 record（跨文件引用）。</summary>
internal sealed record GroupActionMenuProps(
    ZalraDex.Models.GroupItem Data,
    bool CanEdit,
    string EditReason,
    bool CanDelete,
    string DeleteReason,
    bool CanQuit,
    string QuitReason,
    Action OnEdit,
    Action OnDelete,
    Action OnQuit,
    Action OnClose,
    double? AnchorX = null,
    double? AnchorY = null);

/// <summary>
/// 分组操作白底菜单。
/// </summary>
internal sealed class GroupActionMenu : Component<GroupActionMenuProps>
{
    public override Element Render()
    {
        var p = Props;

        // Each handler is replaced by null when its matching Can flag is false, so a disabled
        // entry carries no callback even if the caller supplied one. The menu width is fixed at
        // 112.
        return VContextMenu.Layer(
            [
                new VMenuItem("编辑", "\uE70F", "#0369A1",
                    p.CanEdit,
                    p.EditReason,
                    p.CanEdit ? p.OnEdit : null,
                    "action-edit"),
                new VMenuItem("删除", "\uE74D", "#DC2626",
                    p.CanDelete,
                    p.DeleteReason,
                    p.CanDelete ? p.OnDelete : null,
                    "action-delete"),
                new VMenuItem("退出", "\uE77B", "#D97706",
                    p.CanQuit,
                    p.QuitReason,
                    p.CanQuit ? p.OnQuit : null,
                    "action-quit"),
            ],
            p.OnClose,
            automationName: "group-action-menu",
            width: 112,
            anchorX: p.AnchorX,
            anchorY: p.AnchorY);
    }
}
