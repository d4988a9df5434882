/*
 * Plain state holders for the two tab kinds: a terminal tab pairs its host with a pane layout plus
 * active, zoomed and tmux session bookkeeping, and an explorer tab wraps one file explorer.
 */
using ZalraDex.Models;

namespace ZalraDex.Pages.AnyScp;

/// <summary>一个终端标签页：同一主机的若干 SSH 会话按分屏树排布。</summary>
public sealed class AnyScpTab
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string HostId { get; set; } = "";
    public string Host { get; set; } = "";
    public SavedHost HostModel { get; set; } = new();
    /// <summary>
    /// A new tab starts with a single pane whose session id is empty.
    /// </summary>
    public AnyScpLayoutNode Layout { get; set; } = new AnyScpPaneNode();
    public string ActiveSessionId { get; set; } = "";
    public string? ZoomedSessionId { get; set; }
    public string? TmuxSessionName { get; set; }
    // sessionId -> tmux 会话名
    public Dictionary<string, string> TmuxSessionsBySessionId { get; } = [];
}

/// <summary>一个 SFTP 文件管理标签页。</summary>
public sealed class AnyScpExplorerTab
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string HostId { get; set; } = "";
    public required AnyScpExplorer Explorer { get; set; }
}
