/*
 * Represents a tab's split panes as a binary tree whose leaves hold session ids, with recursive
 * helpers to list, find, replace and remove leaves. Leaves are visited First before Second, so the
 * first id is the leftmost leaf. The rewrites change split nodes in place and return the root to
 * use afterwards, which can be a different node from the one passed in.
 */
namespace ZalraDex.Pages.AnyScp;

/// <summary>分屏树的节点：叶子是一个会话，内部节点把区域一分为二。</summary>
public abstract class AnyScpLayoutNode;

public sealed class AnyScpPaneNode : AnyScpLayoutNode
{
    public string SessionId { get; set; } = "";
}

public sealed class AnyScpSplitNode : AnyScpLayoutNode
{
    // "horizontal"（左右）或 "vertical"（上下）
    public string Direction { get; set; } = "horizontal";
    public double Ratio { get; set; } = 0.5;
    public required AnyScpLayoutNode First { get; set; }
    public required AnyScpLayoutNode Second { get; set; }
}

/// <summary>分屏树的查询与改写。</summary>
public static class AnyScpLayout
{
    /// <summary>
    /// Node types other than pane and split contribute no ids.
    /// </summary>
    public static IEnumerable<string> CollectSessionIds(AnyScpLayoutNode node) => node switch
    {
        AnyScpPaneNode pane => [pane.SessionId],
        AnyScpSplitNode split => CollectSessionIds(split.First).Concat(CollectSessionIds(split.Second)),
        _ => [],
    };

    public static bool ContainsSession(AnyScpLayoutNode node, string sessionId)
        => CollectSessionIds(node).Contains(sessionId);

    public static string? FirstSessionId(AnyScpLayoutNode node) => CollectSessionIds(node).FirstOrDefault();

    /// <summary>
    /// Every pane with a matching id is replaced, all by the same replacement instance; with no
    /// match the tree comes back unchanged.
    /// </summary>
    public static AnyScpLayoutNode ReplacePane(AnyScpLayoutNode node, string sessionId, AnyScpLayoutNode replacement)
    {
        switch (node)
        {
            case AnyScpPaneNode pane:
                return pane.SessionId == sessionId ? replacement : pane;
            case AnyScpSplitNode split:
                split.First = ReplacePane(split.First, sessionId, replacement);
                split.Second = ReplacePane(split.Second, sessionId, replacement);
                return split;
            default:
                return node;
        }
    }

    /// <summary>去掉一个会话，其兄弟节点顶替父节点；最后一个会话去掉后返回 null。</summary>
    public static AnyScpLayoutNode? RemovePane(AnyScpLayoutNode node, string sessionId)
    {
        switch (node)
        {
            case AnyScpPaneNode pane:
                return pane.SessionId == sessionId ? null : pane;
            case AnyScpSplitNode split:
                // Both sides are always searched. Example: removing B from split(A, split(B, C))
                // makes the inner split return C, so the outer split keeps A and C.
                var first = RemovePane(split.First, sessionId);
                var second = RemovePane(split.Second, sessionId);
                if (first is null) return second;
                if (second is null) return first;
                split.First = first;
                split.Second = second;
                return split;
            default:
                return node;
        }
    }
}
