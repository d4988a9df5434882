/*
 * Renders the settings diagnostics page and runs its checks. RunDiagnostic walks
 * DiagnosticsService.OrderedKeys one key at a time and writes each result into the items state, so
 * the table fills in row by row. The _runSeq counter makes a newer run discard the results of an
 * older one. The n2n adapter state, which comes from netsh output, decides whether the bottom bar
 * offers a reinstall or a network-settings button. Edge restarts always set the user stop flag,
 * then force-kill every Edge process, then request a restart.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Elements;
using Microsoft.UI.Xaml;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Reactive;
using ZalraDex.Services.Diagnostics;
using ZalraDex.Services.Edge;
using ZalraDex.Stores;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.Settings;

/// <summary>
/// 设置 → 诊断工具页。
/// </summary>
internal sealed class CheckPage : Component
{
    /// <summary>
    /// Reads the file version of the Edge executable so it can be shown next to the edge.exe link;
    /// any failure, such as a missing file, gives null and the version badge is simply not shown.
    /// </summary>
    private static string? GetEdgeVersion()
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(EdgeProcessManager.EdgeExePath).FileVersion;
        }
        catch
        {
            return null;
        }
    }

    private static void RevealInExplorer(string path)
    {
        try
        {
            // The "/select," argument with the quoted path opens the folder that holds the file
            // with the file selected; failures are logged and not rethrown, so a click never
            // faults the UI.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception e)
        {
            App.Services.Log.Error(e, $"[check] 打开文件位置失败");
        }
    }

    /// <summary>打开网络连接控制面板(ncpa.cpl)供检查网卡用。</summary>
    private static void OpenNetworkConnections()
    {
        try
        {
            // Shell execute is needed here because a .cpl file is not an executable and must be
            // resolved by the shell.
            Process.Start(new ProcessStartInfo("ncpa.cpl") { UseShellExecute = true });
        }
        catch (Exception e)
        {
            App.Services.Log.Error(e, "[check] 打开网络连接设置失败");
        }
    }

    /// <summary>
    /// 从 netsh 输出判断 n2n 网卡状态:missing / disabled / ok(中文 已启用 / 英文 Enabled)。
    /// </summary>
    internal static async Task<string> CheckAdapterStateAsync()
    {
        // The exit code is ignored; only the text output is inspected.
        var (_, output) = await DiagnosticsService.RunGbkAsync("netsh", "interface show interface");
        // Only the first line whose text contains "n2n" in any letter case is used, so if more
        // than one adapter matches, the others are ignored.
        var n2nLine = output.Split('\n').FirstOrDefault(l => l.Contains("n2n", StringComparison.OrdinalIgnoreCase));
        if (n2nLine == null) return "missing";
        // Either the Chinese or the English "enabled" word counts as ok; any other text on the
        // matched line is reported as disabled.
        return n2nLine.Contains("已启用") || n2nLine.Contains("Enabled", StringComparison.OrdinalIgnoreCase)
            ? "ok"
            : "disabled";
    }

    public override Element Render()
    {
        // Results keyed by diagnostic key; every update passes a new dictionary so the Memo
        // dependency list below sees a changed reference.
        var (items, setItems) = UseState<Dictionary<string, DiagnosticItem>>(new Dictionary<string, DiagnosticItem>());
        // Key currently being checked; its row shows a progress ring instead of a result icon.
        var (runningKey, setRunningKey) = UseState<string?>(null);
        var (busy, setBusy) = UseState(false);
        var (showRestart, setShowRestart) = UseState(false);
        var (lastCheck, setLastCheck) = UseState<DateTime?>(App.Services.Settings.Current.LastDiagnosticTime);
        var (autoDiag, setAutoDiag) = UseState(App.Services.Settings.Current.AutoDiagnostic);
        var (edgeVersion, setEdgeVersion) = UseState<string?>(null);
        // Null until first checked, then "missing", "disabled" or "ok"; only the first two show an
        // action button.
        var (adapterState, setAdapterState) = UseState<string?>(null);
        var (installingAdapter, setInstallingAdapter) = UseState(false);
        var (enablingAdapter, setEnablingAdapter) = UseState(false);

        // 一键诊断:按顺序逐项检查，代次守卫防止旧一轮覆盖结果。
        async Task RunDiagnostic()
        {
            // Claims a new generation; any older run still awaiting sees a mismatch at its next
            // check and stops without touching state.
            var seq = ++_runSeq;
            setBusy(true);
            setShowRestart(false);
            var acc = new Dictionary<string, DiagnosticItem>();
            string? edgeProcessStatus = null;
            // Keys are checked one after another, never in parallel, so runningKey always names a
            // single row.
            foreach (var key in DiagnosticsService.OrderedKeys)
            {
                // The generation is checked both before and after the await, so a run started
                // while CheckAsync was pending cannot be overwritten by this one's late result.
                if (seq != _runSeq) return;
                setRunningKey(key);
                var item = await DiagnosticsService.CheckAsync(key);
                if (seq != _runSeq) return;
                acc[key] = item;
                // The Edge process status is remembered so the restart prompt can be decided after
                // all keys are done.
                if (key == "edgeProcess") edgeProcessStatus = item.Status;
                // 虚拟网卡检查结束后复检真实启用状态(missing/disabled/ok)驱动下方按钮。
                if (key == "virtualadapter") setAdapterState(await CheckAdapterStateAsync());
                // A copy is published so later writes to acc do not mutate the dictionary already
                // held in state.
                setItems(new Dictionary<string, DiagnosticItem>(acc));
            }
            // busy is cleared only by the run that is still current; a superseded run returns
            // early and leaves busy to the newer run.
            if (seq != _runSeq) return;
            setRunningKey(null);
            setBusy(false);
            var now = DateTime.Now;
            setLastCheck(now);
            // The time is kept both in component state and in persisted settings, so it is still
            // shown when the page is reopened.
            App.Services.Settings.Update(s => s.LastDiagnosticTime = now);
            // Any status other than "ok", including a missing Edge process entry, leads to the
            // restart prompt below.
            if (edgeProcessStatus == "ok") return;
            // 有连接记录 → 弹重启确认;否则显示重启按钮。
            if (App.Services.Connections.Current.ConnectList.Count > 0) ShowEdgeConfigChangeDialog();
            else setShowRestart(true);
        }

        // Manual restart from the pill: the user stop flag is set first, then all Edge processes
        // are killed, then a restart is requested. The pill is hidden in finally even when a step
        // throws.
        async Task RestartEdge()
        {
            try
            {
                App.Services.EdgeMonitor.SetUserStopFlag();
                EdgeProcessManager.ForceKillAllEdgeProcesses();
                await App.Services.GroupConnection.RequestRestartAsync();
            }
            catch (Exception e) { App.Services.Log.Error(e, "[check] 手动重启 Edge 失败"); }
            finally { setShowRestart(false); }
        }

        async Task InstallAdapter()
        {
            // Ignores clicks while an install or a diagnostic run is in progress.
            if (installingAdapter || busy) return;
            setInstallingAdapter(true);
            try
            {
                // Progress updates start from the items captured at this render and only replace
                // the "virtualadapter" entry.
                var progress = new Dictionary<string, DiagnosticItem>(items);
                await TapAdapterService.InstallAsync(p =>
                {
                    progress.TryGetValue("virtualadapter", out var cur);
                    // Status mapping: stage "error" gives error, stage "done" gives ok, any other
                    // stage keeps the previous status, or error if the row had none. The detail is
                    // "message: detail", or just the message when the detail is empty.
                    progress["virtualadapter"] = new DiagnosticItem(
                        "virtualadapter",
                        p.Stage == "error" ? "error" : p.Stage == "done" ? "ok" : cur?.Status ?? "error",
                        string.IsNullOrEmpty(p.Detail) ? p.Message : $"{p.Message}: {p.Detail}");
                    setItems(new Dictionary<string, DiagnosticItem>(progress));
                });
                // 安装完成后稍候重新诊断。
                await Task.Delay(4000);
                // The rerun is not awaited, so installingAdapter is cleared at once while the new
                // diagnostic takes over busy.
                _ = RunDiagnostic();
            }
            catch (Exception e)
            {
                // On failure only the adapter row is changed, to an error carrying the exception
                // message.
                var cur = new Dictionary<string, DiagnosticItem>(items);
                cur["virtualadapter"] = new DiagnosticItem("virtualadapter", "error", "安装失败: " + e.Message);
                setItems(cur);
            }
            finally { setInstallingAdapter(false); }
        }

        async Task EnableAdapter()
        {
            // Same guard as InstallAdapter: no action while enabling is pending or a diagnostic is
            // running.
            if (enablingAdapter || busy) return;
            setEnablingAdapter(true);
            try
            {
                var (ok, error) = await TapAdapterService.EnsureAdapterEnabledAsync();
                if (!ok && !string.IsNullOrWhiteSpace(error))
                    App.Services.Log.Warn($"[check] 自动启用 n2n 网卡失败: {error}");
                // On success the state is set to ok directly; otherwise netsh is queried again, so
                // the button shown matches the real adapter state.
                setAdapterState(ok ? "ok" : await CheckAdapterStateAsync());
            }
            finally { setEnablingAdapter(false); }
        }

        // Confirm dialog shown after a diagnostic when connection records exist; the confirm
        // action uses the same stop-flag, kill, restart order as RestartEdge, and the last
        // callback passed to Require reveals the restart pill.
        void ShowEdgeConfigChangeDialog() =>
            App.Services.Confirm.Require("警告提醒",
                "edge进程异常，是否需要立即重启edge？", "确认", ConfirmTone.Danger,
                async () =>
                {
                    App.Services.EdgeMonitor.SetUserStopFlag();
                    EdgeProcessManager.ForceKillAllEdgeProcesses();
                    await App.Services.GroupConnection.RequestRestartAsync();
                },
                null,
                () => setShowRestart(true));

        // The body is rebuilt only when one of the listed dependencies changes, including the
        // language and theme versions.
        return Memo(ctx =>
        {
            // 切语言 → I18n.Version 变 → 重渲染拿到新文案。
            ReactiveHooks.UseI18n(ctx);
            // mount auto-diag + read edge version once.
            ctx.UseEffect(() =>
            {
                // Empty dependencies make this effect run once on mount; the Edge version is read
                // synchronously here.
                setEdgeVersion(GetEdgeVersion());
                // The UI context is captured before Task.Run so the adapter state set from the
                // worker thread is posted back to it. Without a context, the setter is called
                // directly.
                var sync = SynchronizationContext.Current;
                _ = Task.Run(async () =>
                {
                    var state = await CheckAdapterStateAsync();
                    if (sync != null) sync.Post(_ => setAdapterState(state), null);
                    else setAdapterState(state);
                });
                // Auto diagnostic reads the persisted setting, not the autoDiag state, so it
                // reflects the value at mount time.
                if (App.Services.Settings.Current.AutoDiagnostic)
                {
                    var ui = SynchronizationContext.Current;
                    _ = Task.Delay(500).ContinueWith(_ =>
                    {
                        // 延时后在 UI 线程跑诊断。
                        if (ui != null) ui.Post(_ => RunDiagnostic(), null);
                        else RunDiagnostic();
                    });
                }
            }, Array.Empty<object>());

            // ---- render ----
            var cols = new[] { GridSize.Px(120), GridSize.Px(100), GridSize.Star(1) };

            // The header grid uses the same three column widths as the data rows so the columns
            // line up.
            var rows = new List<Element>();
            // 表头
            rows.Add(Grid(cols, Array.Empty<GridSize>(), new Element[]
                {
                    Headcell(I18n.T("settingPageTitle.DiagnosticTools.tableTitle.testingTtems"), 0),
                    Headcell(I18n.T("settingPageTitle.DiagnosticTools.tableTitle.detectionResult"), 1),
                    Headcell("", 2),
                })
                .Background(Col.Of("#F9FAFB")));

            // Rows follow the order of OrderedKeys, the same order RunDiagnostic checks them in; a
            // divider goes between rows but not before the first one.
            for (int i = 0; i < DiagnosticsService.OrderedKeys.Length; i++)
            {
                if (i > 0) rows.Add(Divider());
                rows.Add(Row(DiagnosticsService.OrderedKeys[i], cols));
            }

            var table = Border(VStack(0, rows.ToArray()))
                .Background(Col.Of("#FFFFFF"))
                .BorderBrush(Col.Of("#E5E7EB"))
                .BorderThickness(1)
                .CornerRadius(8)
                .HAlign(HorizontalAlignment.Stretch);

            // 底部操作区:网卡修复、重启 edge、诊断按钮、自动诊断开关与上次检查时间。
            var actions = HStack(8, new Element[]
                {
                    When(adapterState == "missing", () => Pill(
                        "重新安装虚拟网卡", 150, () => _ = InstallAdapter(), installingAdapter, busy)),
                    When(adapterState == "disabled", () => Pill(
                        "打开网络连接设置", 150, OpenNetworkConnections)),
                    When(showRestart, () => Pill("重启edge", 100, () => _ = RestartEdge())),
                    VButton.Primary(I18n.T("test"), () => _ = RunDiagnostic(), new VButtonOptions
                    {
                        Width = 100,
                        Loading = busy,
                    }),
                    VSwitch.Element(new VSwitchOptions(autoDiag, v =>
                    {
                        setAutoDiag(v);
                        App.Services.Settings.Update(s => s.AutoDiagnostic = v);
                    })).ToolTip("进入页面自动诊断").Margin(16, 0, 0, 0),
                    When(lastCheck != null, () => HStack(0, new Element[]
                        {
                            TextBlock("上次检查时间: ")
                                .FontSize(13).Foreground(Col.Tt("#6B7280")).VAlign(VerticalAlignment.Center)
                                .Margin(0, 0, 8, 0),
                            TextBlock(FormatTime(lastCheck!.Value))
                                .FontSize(13).Foreground(Col.Tt("#075985")).VAlign(VerticalAlignment.Center),
                        })
                        .Margin(12, 0, 0, 0)
                        .VAlign(VerticalAlignment.Center)),
                })
                .HAlign(HorizontalAlignment.Right)
                .Margin(0, 32, 0, 0);

            return VStack(12, new Element[] { table, actions });
        }, new object?[]
        {
            items, runningKey, busy, showRestart, lastCheck, autoDiag, edgeVersion, adapterState,
            installingAdapter, enablingAdapter, I18n.Version, ThemeService.Version,
        });

        // Places a bold header label in row 0 of the given column.
        static Element Headcell(string text, int col) =>
            Border(TextBlock(text).FontSize(13).Bold().Foreground(Col.Tt("#075985")))
                .Padding(24, 12, 24, 12).VAlign(VerticalAlignment.Center)
                .Grid(0, col, 1, 1);

        Element Row(string key, GridSize[] columns)
        {
            // A key with no result yet gives a null item, which renders empty result and detail
            // cells.
            items.TryGetValue(key, out var item);
            var label = Border(TextBlock(I18n.T($"settingPageTitle.DiagnosticTools.{key}")).FontSize(13).Foreground(Col.Tt("#075985")))
                .Padding(24, 16, 24, 16).VAlign(VerticalAlignment.Center)
                .Grid(0, 0, 1, 1);
            return Grid(columns, Array.Empty<GridSize>(), new Element[]
                {
                    label,
                    CheckResultCell(key, item?.Status, runningKey),
                    DetailCell(item),
                })
                .MinHeight(44).HAlign(HorizontalAlignment.Stretch);
        }

        // The running key takes priority over any earlier status, so a re-checked row shows the
        // ring even if it holds an old result.
        static Element CheckResultCell(string key, string? status, string? runningKey)
        {
            if (runningKey == key)
                return ProgressRing().Width(16).Height(16).Foreground(Col.Tt("#075985"))
                    .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
                    .Grid(0, 1, 1, 1);
            // Only "ok" and "error" get icons; any other or null status leaves the cell blank.
            return status switch
            {
                "ok" => TextBlock("\uE73E").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(16).Foreground(Col.Tt("#22C55E"))
                    .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
                    .Grid(0, 1, 1, 1),
                "error" => TextBlock("\uE783").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(16).Foreground(Col.Tt("#EF4444"))
                    .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
                    .Grid(0, 1, 1, 1),
                _ => TextBlock(string.Empty)
                    .Grid(0, 1, 1, 1),
            };
        }

        /// <summary>
        /// 详情单元格:cloudPlatform 显示状态徽标,edgeRuntime 结构化高亮,
        /// edgeConfig/edgePath 显示可定位文件的链接(edge.exe 旁附版本号),其余按格式高亮文本。
        /// </summary>
        Element DetailCell(DiagnosticItem? item)
        {
            // Dispatch by key: cloudPlatform and edgeRuntime have dedicated renderers, edgeConfig
            // and edgePath become file links, and every other key goes to HighlightedDetail.
            if (item == null) return TextBlock(string.Empty).Grid(0, 2, 1, 1);
            if (item.Key == "cloudPlatform") return CloudPlatformDetail(item.Detail);
            if (item.Key == "edgeRuntime") return EdgeRuntimeDetailRows(item.Detail);
            if (item.Key != "edgeConfig" && item.Key != "edgePath") return HighlightedDetail(item.Detail);

            bool isEdgePath = item.Key == "edgePath";
            string fileName = isEdgePath ? "edge.exe" : "edge.conf";
            // For these two keys the detail is used as the file path that the link reveals, while
            // the link text is a fixed file name.
            var link = FileLink(fileName, item.Detail);
            // The version badge appears only for edge.exe and only after GetEdgeVersion returned a
            // value.
            if (isEdgePath && edgeVersion != null)
            {
                var version = Border(TextBlock(edgeVersion).FontSize(12).Foreground(Col.Tt("#FFFFFF")))
                    .Background(Col.Of("#93C5FD"))
                    .CornerRadius(6)
                    .Height(20)
                    .Padding(8, 0, 8, 0)
                    .VAlign(VerticalAlignment.Center);
                return HStack(6, new Element[] { link, version })
                    .VAlign(VerticalAlignment.Center).Grid(0, 2, 1, 1);
            }

            return link.Grid(0, 2, 1, 1);
        }

        /// <summary>点击后在资源管理器中定位文件的链接。</summary>
        static Element FileLink(string text, string path) =>
            HyperlinkButton(text, null, () => RevealInExplorer(path))
                .FontSize(13).VAlign(VerticalAlignment.Center);

        /// <summary>云平台检查结果:"名称=状态;…" 拆成一排徽标,ok 绿、含 error 红、其余灰。</summary>
        static Element CloudPlatformDetail(string detail)
        {
            // Each ';'-separated entry splits at its first '='. An entry with no '=' or with '='
            // first keeps the whole text as the name and an empty value; for example "x=ok;y=error
            // 5" gives (x, ok) and (y, error 5).
            var pairs = detail.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(s =>
                {
                    var eq = s.IndexOf('=');
                    return eq <= 0 ? (Name: s, Value: "") : (Name: s.Substring(0, eq), Value: s.Substring(eq + 1));
                })
                .ToArray();
            // If no entry has a value, for example a plain error message without '=', the raw
            // detail is shown as one red text.
            if (pairs.All(p => p.Value.Length == 0))
                return TextBlock(detail).FontSize(13).Foreground(Col.Tt("#DC2626")).TextWrapping(TextWrapping.Wrap)
                    .VAlign(VerticalAlignment.Center).Grid(0, 2, 1, 1);

            Element[] badges = pairs.Select(p =>
            {
                string bg, fg;
                // Only an exact "ok" is green; a value containing "error" in any case is red;
                // anything else is grey.
                if (p.Value == "ok")
                {
                    bg = "#DCFCE7";
                    fg = "#166534";
                }
                else if (p.Value.Contains("error", StringComparison.OrdinalIgnoreCase))
                {
                    bg = "#FEE2E2";
                    fg = "#991B1B";
                }
                else
                {
                    bg = "#F1F5F9";
                    fg = "#475569";
                }
                return Border(TextBlock(p.Name + ": " + p.Value).FontSize(12).Foreground(Col.Tt(fg)))
                    .Background(Col.Of(bg))
                    .CornerRadius(4)
                    .Padding(8, 4, 8, 4)
                    .VAlign(VerticalAlignment.Center);
            }).ToArray();
            return HStack(6, badges).VAlign(VerticalAlignment.Center).Grid(0, 2, 1, 1);
        }

        /// <summary>通用详情(文本块不支持行内 HTML),按诊断返回格式把关键值加粗高亮。</summary>
        static Element HighlightedDetail(string? detail)
        {
            // Null or empty details show "--".
            if (string.IsNullOrEmpty(detail)) detail = "--";
            // A detail that begins with "Error" skips all parsing and is shown whole in red.
            if (detail.StartsWith("Error", StringComparison.OrdinalIgnoreCase))
                return TextBlock(detail).FontSize(13).Foreground(Col.Tt("#DC2626")).TextWrapping(TextWrapping.Wrap)
                    .VAlign(VerticalAlignment.Center).Grid(0, 2, 1, 1);

            // "正在运行, pid: 123, Uptime: 5m"
            var uptimeMatch = Regex.Match(detail, "正在运行[，,]\\s*pid:\\s*([0-9]+)[，,]\\s*Uptime:\\s*([^，,]+)", RegexOptions.IgnoreCase);
            if (uptimeMatch.Success)
            {
                var pid = uptimeMatch.Groups[1];
                var uptime = uptimeMatch.Groups[2];
                // The running label is 4 characters long, so adding 4 to the match start skips it;
                // the text between there and the pid, e.g. ", pid: ", is kept as plain text, and
                // the same slicing keeps the separator before the uptime.
                var afterLabel = uptimeMatch.Index + 4;
                var afterPid = pid.Index + pid.Length;
                return HStack(0, new Element[]
                    {
                        DetailRowText("正在运行"),
                        DetailRowText(detail.Substring(afterLabel, pid.Index - afterLabel)),
                        DetailEmph(pid.Value),
                        DetailRowText(detail.Substring(afterPid, uptime.Index - afterPid)),
                        DetailEmph(uptime.Value),
                    })
                    .VAlign(VerticalAlignment.Center).Grid(0, 2, 1, 1);
            }

            // "正在运行, 进程ID: 123" / "正在运行, PID: 123"
            var pidMatch = Regex.Match(detail, "(正在运行)(,\\s*(?:进程ID|PID):\\s*)([0-9]+)");
            // Group 1 is the label, group 2 the separator text, group 3 the digits; the label and
            // the number are emphasised.
            if (pidMatch.Success)
                return HStack(0, new Element[]
                    {
                        DetailEmph(pidMatch.Groups[1].Value),
                        DetailRowText(pidMatch.Groups[2].Value),
                        DetailEmph(pidMatch.Groups[3].Value),
                    })
                    .VAlign(VerticalAlignment.Center).Grid(0, 2, 1, 1);

            // virtualadapter: "目标IP: 1.2.3.4, 延迟: 30ms"
            var vaMatch = Regex.Match(detail, "(目标IP:\\s*)([0-9.]+)(,\\s*延迟:\\s*)([0-9]+ms)");
            // The IP must be digits and dots and the latency must end in "ms"; otherwise the text
            // falls through to plain rendering.
            if (vaMatch.Success)
                return HStack(0, new Element[]
                    {
                        DetailRowText(vaMatch.Groups[1].Value),
                        DetailEmph(vaMatch.Groups[2].Value),
                        DetailRowText(vaMatch.Groups[3].Value),
                        DetailEmph(vaMatch.Groups[4].Value),
                    })
                    .VAlign(VerticalAlignment.Center).Grid(0, 2, 1, 1);

            // Details that match none of the patterns are shown as wrapping grey text.
            return PlainDetail(detail);
        }

        /// <summary>
        /// Edge 运行详情:按格式把 运行状态 染成绿/红,PID/时长/会话加粗高亮;无法解析时整段用正常灰。
        /// </summary>
        static Element EdgeRuntimeDetailRows(string? detail)
        {
            // Patterns are tried from most to least specific; the text with PID and duration must
            // be tested before the PID-only form, which also matches it.
            if (string.IsNullOrEmpty(detail)) detail = "--";
            // For this form only the current session (group 2) is shown; the total runtime in
            // group 1 is not displayed.
            var m = Regex.Match(detail, "Edge进程正在运行\\s*-\\s*累计运行时长:\\s*([^,]+),\\s*当前会话:\\s*(.+)");
            if (m.Success)
                return HStack(0, new Element[]
                    {
                        DetailStatus("正在运行", "#16A34A"),
                        DetailRowText(" - 当前会话: "),
                        DetailEmph(m.Groups[2].Value.Trim()),
                    })
                    .VAlign(VerticalAlignment.Center).Grid(0, 2, 1, 1);
            m = Regex.Match(detail, "Edge进程正在运行\\s*-\\s*PID:\\s*(\\d+),\\s*运行时长:\\s*([^,]+)");
            if (m.Success)
                return HStack(0, new Element[]
                    {
                        DetailStatus("正在运行", "#16A34A"),
                        DetailRowText(" - PID: "),
                        DetailEmph(m.Groups[1].Value),
                        DetailRowText(", 运行时长: "),
                        DetailEmph(m.Groups[2].Value.Trim()),
                    })
                    .VAlign(VerticalAlignment.Center).Grid(0, 2, 1, 1);
            // A PID without a duration is rendered with a fixed suffix after the number.
            m = Regex.Match(detail, "Edge进程正在运行\\s*-\\s*PID:\\s*(\\d+)");
            if (m.Success)
                return HStack(0, new Element[]
                    {
                        DetailStatus("正在运行", "#16A34A"),
                        DetailRowText(" - PID: "),
                        DetailEmph(m.Groups[1].Value),
                        DetailRowText(" (刚启动)"),
                    })
                    .VAlign(VerticalAlignment.Center).Grid(0, 2, 1, 1);
            // Stopped state in red, showing only the last session from group 2.
            m = Regex.Match(detail, "Edge进程已停止\\s*-\\s*累计运行时长:\\s*([^,]+),\\s*上次会话:\\s*(.+)");
            if (m.Success)
                return HStack(0, new Element[]
                    {
                        DetailStatus("已停止", "#EF4444"),
                        DetailRowText(" - 上次会话: "),
                        DetailEmph(m.Groups[2].Value.Trim()),
                    })
                    .VAlign(VerticalAlignment.Center).Grid(0, 2, 1, 1);
            // Unrecognised Edge text is shown in plain grey.
            return PlainDetail(detail);
        }

        /// <summary>诊断详情普通文字(灰色)。</summary>
        static Element DetailRowText(string s) =>
            TextBlock(s)
                .FontSize(13).Foreground(Col.Tt("#4B5563"));

        // Emphasised value used for PIDs, durations, IPs and latencies.
        static Element DetailEmph(string s) =>
            TextBlock(s)
                .FontSize(13).SemiBold().Foreground(Col.Tt("#075985"));

        // Status word in a caller-chosen colour, green for running and red for stopped.
        static Element DetailStatus(string s, string color) =>
            TextBlock(s)
                .FontSize(13).SemiBold().Foreground(Col.Tt(color));

        // Wrapping grey text placed in the detail column.
        static Element PlainDetail(string detail) =>
            TextBlock(detail).FontSize(13).Foreground(Col.Tt("#4B5563")).TextWrapping(TextWrapping.Wrap)
                .VAlign(VerticalAlignment.Center).Grid(0, 2, 1, 1);

        // A one-pixel-high bordered empty block used as a row separator.
        static Element Divider() => Border(TextBlock(string.Empty)).Height(1).Background(Col.Of("#E5E7EB"))
            .HAlign(HorizontalAlignment.Stretch);

        // Orange action button. While loading, a ring appears beside the label; loading or
        // disabled turns off hit testing and dims the button to 0.6 opacity.
        static Element Pill(string label, double width, Action onClick, bool loading = false, bool disabled = false)
        {
            Element labelEl = loading
                ? HStack(6, new Element[]
                {
                    ProgressRing().Width(14).Height(14).Foreground(Col.Tt("#FFFFFF")),
                    TextBlock(label).FontSize(13),
                })
                : TextBlock(label).FontSize(13);
            // The brush resources override the default button look for the normal, pointer-over
            // and pressed states.
            return Button(labelEl, onClick)
                .Width(width).Height(32).CornerRadius(4).IsHitTestVisible(!loading && !disabled).Opacity(loading || disabled ? 0.6 : 1)
                .Resources(r => r
                    .Set("ButtonBackground", Col.Of("#F59E0B"))
                    .Set("ButtonBackgroundPointerOver", Col.Of("#D97706"))
                    .Set("ButtonBackgroundPressed", Col.Of("#B45309"))
                    .Set("ButtonForeground", Col.Tt("#FFFFFF"))
                    .Set("ButtonForegroundPointerOver", Col.Tt("#FFFFFF"))
                    .Set("ButtonForegroundPressed", Col.Tt("#FFFFFF"))
                    .Set("ButtonBorderBrush", Col.Of("#F59E0B"))
                    .Set("ButtonBorderBrushPointerOver", Col.Of("#D97706"))
                    .Set("ButtonBorderBrushPressed", Col.Of("#B45309")));
        }
    }

    /// <summary>相对时间:刚刚 / N秒前 / N分钟前 / … / N年前。</summary>
    private static string FormatTime(DateTime time)
    {
        // The fraction is dropped when casting to long, so 59.9 seconds gives 59.
        var diff = (DateTime.Now - time).TotalSeconds;
        var seconds = (long)diff;
        // Zero, or a time later than now, shows the "just now" text.
        if (seconds <= 0) return "刚刚";
        // Years use 365-day blocks and months use 30-day blocks; for example 7200 seconds gives
        // zero years, months and days, then 2 hours, so "2小时前" is returned.
        var years = seconds / 31536000;
        if (years > 0) return $"{years}年前";
        var months = seconds / 2592000;
        if (months > 0) return $"{months}个月前";
        var days = seconds / 86400;
        if (days > 0) return $"{days}天前";
        var hours = seconds / 3600;
        if (hours > 0) return $"{hours}小时前";
        var minutes = seconds / 60;
        if (minutes > 0) return $"{minutes}分钟前";
        return $"{seconds}秒前";
    }

    // RunDiagnostic 的代次守卫:复跑时使旧一轮后续 await 的结果作废。
    private int _runSeq;
}
