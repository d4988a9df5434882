/*
 * Renders a modal that lets the user pick up to ten nodes that have an IP and are either OVC or
 * online, then launches nbping on their addresses in a new console window. Render keeps the
 * selection as a set of node ids in component state. Each option button toggles its id, and the
 * start button closes the dialog before passing the node list and the selection to LaunchNping.
 * LaunchNping maps the ids back to IPs, reads ping settings from a JSON file under the app root,
 * and starts cmd.exe with a timestamped log path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using static ZalraDex.App.Services;
using ZalraDex.Components;
using ZalraDex.Models;
using ZalraDex.Pages.Settings;
using ZalraDex.Services;
using ZalraDex.Services.Storage;
using ZalraDex.Theming;
using System.Diagnostics;
using IoPath = System.IO.Path;

namespace ZalraDex.Pages.DnetList;

/// <summary>
/// 节点 Ping 对话框：列出有 IP 且为 OVC 或在线的节点，按 IP 排序，可多选（最多 10），
/// 确认后用 nbping 并行 ping 所选 IP（新 cmd 窗口）。
/// </summary>
internal sealed record NpingModalProps(IReadOnlyList<GroupNode> Nodes, Action OnClose);

internal sealed class NpingModal : Component<NpingModalProps>
{
    /// <summary>
    /// The toggle handler adds an id only while fewer than this many are selected; removing an id
    /// is always allowed.
    /// </summary>
    private const int MaxSelection = 10;

    public override Element Render()
    {
        // Setting this state on each theme change re-renders the dialog so that theme-dependent
        // colors are resolved again.
        var (themeTick, setThemeTick) = UseState(0);
        // The empty dependency array subscribes once on mount, and the returned cleanup
        // unsubscribes on unmount.
        UseEffect(() =>
        {
            void H() => setThemeTick(ThemeService.Version);
            ThemeService.Changed += H;
            return () => ThemeService.Changed -= H;
        }, Array.Empty<object>());

        var (selected, setSelected) = UseState(new HashSet<string>());

        // 选项：有 IP；OVC 或在线；按 IP 排序
        var options = new List<Element>();
        foreach (var n in Props.Nodes
            .Where(x => !string.IsNullOrEmpty(x.IpAddress))
            .Where(x => x.RoleNormalized == "OVC" || x.ConnetStatus == "online")
            .OrderBy(x => x.IpAddress, StringComparer.Ordinal))
        {
            // The id falls back to the IP, and LaunchNping builds its lookup keys with the same
            // expression, so the two must stay in sync.
            var id = n.IdText ?? n.IpAddress ?? "";
            var isSel = selected.Contains(id);
            // If Remove fails, the id was not selected, and it is added only below the cap. For
            // example, with 10 selected, clicking an unselected node leaves the set unchanged. A
            // copy is passed to setSelected rather than mutating the current set.
            options.Add(Factories.Button(Factories.HStack(spacing: 8,
                        VIcon.Glyph(isSel ? "\uE73E" : "\uE739", 12, isSel ? "#0369A1" : "#94A3B8").VAlign(VerticalAlignment.Center),
                        Factories.TextBlock(n.MemoDisplay + "  (" + n.IpAddress + ")").FontSize(12).Foreground(Col.Tt("#334155")).VAlign(VerticalAlignment.Center)
                    ).HAlign(HorizontalAlignment.Left),
                    () => { var s = new HashSet<string>(selected); if (!s.Remove(id) && s.Count < MaxSelection) s.Add(id); setSelected(s); })
                .Background("Transparent").Padding(8, 3, 8, 3).CornerRadius(0)
                .HorizontalAlignment(HorizontalAlignment.Stretch).HorizontalContentAlignment(HorizontalAlignment.Left)
                .AutomationName("nping-node-" + id));
        }

        var inner = Factories.VStack(spacing: 10,
            Factories.TextBlock("选择需要 Ping 的节点（最多 10 个），确认后将在命令行窗口运行 nbping。")
                .FontSize(13).Foreground(Col.Tt("#64748B")),
            Factories.Border(
                    VScroll.Viewer(Factories.VStack(spacing: 0, options.ToArray()))
                        .HorizontalScrollMode(Microsoft.UI.Xaml.Controls.ScrollMode.Disabled))
                .Height(260).Background(Col.Of("#FFFFFF")).BorderBrush(Col.Of("#E2E8F0")).BorderThickness(1).CornerRadius(6)
        ).Padding(16);

        // The start button is enabled only when at least one node is selected.
        return VDialog.Overlay(
            VDialog.Card("Nping 多节点 Ping", inner,
                Factories.Grid(
                    new[] { GridSize.Star(1), GridSize.Auto, GridSize.Auto },
                    Array.Empty<GridSize>(),
                    new Element[]
                    {
                        Factories.TextBlock($"已选 {selected.Count} / {MaxSelection}").FontSize(12).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center).Grid(0, 0),
                        VButton.Default("取消", Props.OnClose,
                                new VButtonOptions(null, null, null, null, null, null, false, null, null, null, null, null, false, 1, "nping-cancel", true))
                            .Margin(0, 0, 8, 0).Grid(0, 1),
                        VButton.Primary("开始 Ping",
                                () => { Props.OnClose(); LaunchNping(Props.Nodes, selected); },
                                new VButtonOptions(null, null, 32, null, null, null, false, null, null, null, null, null, false, 1, "nping-start", selected.Count > 0))
                            .Grid(0, 2)
                    }).Padding(16, 10, 16, 12),
                Props.OnClose, new VDialogOptions(Width: 520, AutomationName: "nping-dialog")),
            Props.OnClose, "nping-mask");
    }

    /// <summary>所选 ID → IP，拼成 nbping 命令启动（新 cmd 窗口）。</summary>
    private static void LaunchNping(IReadOnlyList<GroupNode> nodes, HashSet<string> selected)
    {
        if (selected.Count == 0) return;
        try
        {
            // When Load returns null, the default NpingConfig supplies the count, interval and
            // view type.
            var cfg = JsonFileStore.Load<NpingConfig>(IoPath.Combine(AppPaths.Root, "nping-config.json")) ?? new NpingConfig();
            var engine = IoPath.Combine(AppContext.BaseDirectory, "Engine");
            var logDir = IoPath.Combine(AppPaths.Root, "logs"); Directory.CreateDirectory(logDir);
            // A second-resolution timestamp gives each launch its own log file.
            var log = IoPath.Combine(logDir, $"Nping_{DateTime.Now:yyyyMMdd_HHmmss}.log");

            // ID → IP
            var ipById = nodes.Where(n => !string.IsNullOrEmpty(n.IpAddress))
                .GroupBy(n => n.IdText ?? n.IpAddress ?? "").ToDictionary(g => g.Key, g => g.First().IpAddress!);
            // Nodes sharing an id are grouped and the first one's IP wins. Ids with no IP or an
            // unparsable one are dropped, and duplicate IPs are collapsed into one space-separated
            // list.
            var ips = string.Join(' ', selected.Select(id => ipById.TryGetValue(id, out var ip) ? ip : null)
                .Where(ip => !string.IsNullOrEmpty(ip) && IPAddress.TryParse(ip, out _)).Distinct());
            if (string.IsNullOrEmpty(ips)) { Toasts.Error("所选节点均无可用 IP", "Nping 启动失败"); return; }

            // Sets the window title and a 190x50 console, then runs nbping with the quoted log
            // path.
            var cmd = $"title NpingConsole&&mode con: cols=190 lines=50&&nbping {ips} -c {cfg.Count} -i {cfg.Interval} -v {cfg.ViewType} -o \"{log}\"";
            // /k keeps the console open after nbping exits, and WorkingDirectory makes the Engine
            // folder the starting directory for the command.
            Process.Start(new ProcessStartInfo("cmd.exe")
            {
                Arguments = "/k \"" + cmd + "\"",
                WorkingDirectory = engine,
                UseShellExecute = true,
            });
            // The count shown is the selection size, which can exceed the number of IPs actually
            // passed to nbping.
            Toasts.Success($"Nping 已启动（{selected.Count} 个节点）");
        }
        catch (Exception ex)
        {
            // Any failure, including config loading or process start, is logged and shown as a
            // toast instead of propagating.
            Log.Warn("[nping] 启动失败: " + ex.Message);
            Toasts.Error(ex.Message, "Nping 启动失败");
        }
    }
}
