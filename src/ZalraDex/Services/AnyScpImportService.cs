/*
 * Holds a one-slot pending host draft that other code queues for the terminal window to pick up,
 * and parses a single ssh command line into such a draft.
 */
using System.Text.RegularExpressions;

namespace ZalraDex.Services;

/// <summary>预填的主机信息：从剪贴板导入，或由其它页面（节点行菜单“打开 SSH 终端”）交给 AnyScp。</summary>
public sealed class AnyScpHostDraft
{
    public string? Label { get; set; }
    public string? Host { get; set; }
    public int? Port { get; set; }
    public string? Username { get; set; }
    public string? AuthType { get; set; }
    public string Secret { get; set; } = "";
    public string? Environment { get; set; }
    public string? OsType { get; set; }
    public string? Notes { get; set; }
    public string? Color { get; set; }
    public string? DnetGroupId { get; set; }
    public string? DnetGroupName { get; set; }

    public string Signature() => $"{Username}@{Host}:{Port ?? 22}|{DnetGroupId}";
}

public static partial class AnyScpImportService
{
    /// <summary>
    /// This is a single pending slot: queuing replaces any draft not yet taken, so the last one
    /// wins.
    /// </summary>
    private static AnyScpHostDraft? _pending;

    /// <summary>交给 AnyScp 窗口的主机，窗口下次激活时取走。</summary>
    public static void QueueDraft(AnyScpHostDraft draft) => Interlocked.Exchange(ref _pending, draft);

    /// <summary>
    /// The exchange reads and clears in one step, so only one caller gets a given draft.
    /// </summary>
    public static AnyScpHostDraft? TryConsumePendingDraft() => Interlocked.Exchange(ref _pending, null);

    /// <summary>剪贴板里的一条 ssh 命令：<c>ssh [-p 端口] 用户@主机 [-p 端口]</c>。</summary>
    public static AnyScpHostDraft? ParseDraft(string? clipboardText)
    {
        var match = SshCommand().Match(clipboardText ?? "");
        if (!match.Success) return null;
        // A port given before user@host wins over one given after it.
        var port = match.Groups["p1"].Success ? match.Groups["p1"].Value : match.Groups["p2"].Value;
        // A missing, non-numeric or out-of-range port becomes 22; for example, ssh -p 70000 a@b
        // gives 22.
        return new AnyScpHostDraft
        {
            Username = match.Groups["user"].Value,
            Host = match.Groups["host"].Value,
            Port = int.TryParse(port, out var p) && p is > 0 and < 65536 ? p : 22,
            AuthType = "password",
        };
    }

    [GeneratedRegex(@"^\s*ssh\s+(?:-p\s*(?<p1>\d+)\s+)?(?<user>[\w.-]+)@(?<host>[\w.:-]+?)(?:\s+-p\s*(?<p2>\d+))?\s*$")]
    private static partial Regex SshCommand();
}
