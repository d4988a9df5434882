/*
 * Installs the bundled TAP driver and makes sure an adapter named n2n exists and is enabled,
 * running tapinstall, ipconfig, netsh and cscript through RunGbkAsync and parsing their text
 * output. Installation snapshots TAP adapter names, runs the driver install, polls for a name not
 * in the snapshot, then renames it with netsh, falling back to a bundled script. Progress goes to
 * the caller's callback with stage keys checking, installing, renaming and done. Unrecoverable
 * steps throw InvalidOperationException.
 */
using static ZalraDex.Services.Diagnostics.DiagnosticsService;

namespace ZalraDex.Services.Edge;

/// <summary>
/// TAP 虚拟网卡安装服务
/// </summary>
public static class TapAdapterService
{
    /// <summary>
    /// Upper bound for polling after the driver install before falling back to any existing TAP
    /// adapter not named n2n.
    /// </summary>
    private const int TapInstallTimeoutSecs = 20;

    public static async Task InstallAsync(Action<TapInstallProgress> onProgress)
    {
        onProgress(new TapInstallProgress("checking", "正在检查虚拟网卡状态...", ""));

        // This is located before the n2n check, so a missing driver folder throws even when the
        // adapter already exists.
        var tapDir = FindTapDir();
        if (await HasN2nAdapterAsync())
        {
            onProgress(new TapInstallProgress("done", "n2n 虚拟网卡已存在", ""));
            return;
        }

        // Must be captured before installing, because the new adapter is identified as the name
        // missing from this list.
        var beforeNames = await GetTapAdapterNamesAsync();

        onProgress(new TapInstallProgress("installing", "正在安装 TAP 虚拟网卡驱动...", tapDir));
        var (installOk, installOut) = await RunGbkAsync(Path.Combine(tapDir, "tapinstall.exe"),
            "install OemWin2k.inf tap0901", tapDir);
        if (!installOk)
            throw new InvalidOperationException(installOut);

        onProgress(new TapInstallProgress("renaming", "正在等待网卡创建并重命名为 n2n...", ""));
        var newAdapterName = await WaitForNewTapAdapterAsync(beforeNames);
        if (newAdapterName != "n2n")
        {
            var (renameOk, renameErr) = await RenameAdapterToN2nAsync(newAdapterName);
            if (!renameOk)
            {
                Log.Warn($"[tap] netsh rename failed, using rename_tap.vbs fallback: {renameErr}");
                onProgress(new TapInstallProgress("renaming", "首次重命名未成功，正在使用备用脚本...", ""));
                await RunRenameTapVbsAsync(tapDir);
            }
        }

        // Verifies the outcome of every path above. If n2n is still missing, the script runs once
        // more before the method throws.
        if (!await HasN2nAdapterAsync())
        {
            onProgress(new TapInstallProgress("renaming", "正在使用备用脚本重命名网卡...", ""));
            await RunRenameTapVbsAsync(tapDir);
            if (!await HasN2nAdapterAsync())
                throw new InvalidOperationException("虚拟网卡已安装但未能重命名为 n2n");
        }

        onProgress(new TapInstallProgress("done", "虚拟网卡安装完成，已重命名为 n2n", ""));
    }

    private static string FindTapDir()
    {
        var baseDir = AppContext.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(baseDir, "tap-win64"),
            Path.Combine(baseDir, "Engine", "tap-win64"),
            Path.Combine(Directory.GetCurrentDirectory(), "tap-win64"),
        };
        return candidates.FirstOrDefault(d =>
            File.Exists(Path.Combine(d, "tapinstall.exe")) &&
            File.Exists(Path.Combine(d, "OemWin2k.inf")))
            ?? throw new InvalidOperationException("未找到 tap-win64 驱动资源，请确认安装包完整");
    }

    private static async Task<bool> HasN2nAdapterAsync()
    {
        var (_, output) = await RunGbkAsync("netsh", "interface show interface");
        return FindN2nLine(output) is not null;
    }

    /// <summary>
    /// 检查 n2n 虚拟网卡是否已启用，如被禁用则自动启用
    /// </summary>
    public static async Task<(bool ok, string error)> EnsureAdapterEnabledAsync()
    {
        var (_, output) = await RunGbkAsync("netsh", "interface show interface");
        var line = FindN2nLine(output);
        if (line is null)
            return (false, "未检测到 n2n 虚拟网卡");

        if (IsEnabledLine(line))
            return (true, "");

        // 网卡被禁用，尝试自动启用
        Log.Info("[tap] 检测到 n2n 虚拟网卡被禁用，正在自动启用...");
        // Enables the adapter by name, waits 500 ms and rereads the table. The trimmed output
        // becomes the error if the adapter still does not show as enabled.
        var (_, enableOut) = await RunGbkAsync("netsh", "interface set interface name=\"n2n\" enable");
        await Task.Delay(500);

        var (_, checkOut) = await RunGbkAsync("netsh", "interface show interface");
        var checkLine = FindN2nLine(checkOut);
        if (checkLine is not null && IsEnabledLine(checkLine))
        {
            Log.Info("[tap] n2n 虚拟网卡已自动启用");
            return (true, "");
        }

        Log.Warn($"[tap] n2n 虚拟网卡自动启用失败: {enableOut.Trim()}");
        return (false, enableOut.Trim());
    }

    /// <summary>
    /// 同步版本
    /// </summary>
    public static (bool ok, string error) EnsureAdapterEnabled()
    {
        // Runs the async version on the thread pool so the blocking wait does not resume on the
        // caller's synchronization context.
        return Task.Run(EnsureAdapterEnabledAsync).GetAwaiter().GetResult();
    }

    private static string? FindN2nLine(string output)
    {
        // Matches a line whose last whitespace-separated token is n2n, e.g. 'Enabled Connected
        // Dedicated n2n'. Trim removes the carriage return left by splitting on newline.
        return output.Split('\n').FirstOrDefault(l =>
        {
            var parts = l.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 0 && parts[^1].Trim() == "n2n";
        });
    }

    private static bool IsEnabledLine(string line) =>
        line.Contains("已启用") || line.Contains("Enabled", StringComparison.OrdinalIgnoreCase);

    private static async Task<List<string>> GetTapAdapterNamesAsync()
    {
        var (_, ipconfigStdout) = await RunGbkAsync("ipconfig", "/all");
        var names = new List<string>();
        string? currentAdapterName = null;

        // A header sets the current adapter, and a following description containing tap records
        // it. E.g. 'Ethernet adapter Ethernet 3:' plus a TAP description yields 'Ethernet 3'.
        // Resetting the name stops a later description from adding it twice.
        foreach (var rawLine in ipconfigStdout.Split('\n'))
        {
            var trimmed = rawLine.Trim();

            var adapterName = ParseAdapterHeader(trimmed);
            if (adapterName is not null)
            {
                currentAdapterName = adapterName;
                continue;
            }

            var description = ParseDescriptionLine(trimmed);
            if (description is not null
                && description.Contains("tap", StringComparison.OrdinalIgnoreCase)
                && currentAdapterName is not null)
            {
                names.Add(currentAdapterName);
                currentAdapterName = null;
            }
        }

        return names;
    }

    private static string? ParseAdapterHeader(string trimmed)
    {
        if (!trimmed.EndsWith(':'))
            return null;

        var lower = trimmed.ToLowerInvariant();
        foreach (var prefix in new[] { "ethernet adapter ", "以太网适配器 ", "适配器 " })
        {
            if (lower.StartsWith(prefix))
            {
                // The lowercase text is used only for matching. The slice comes from the original
                // line, so the name keeps its case without the prefix and the trailing colon.
                var name = trimmed[prefix.Length..^1].Trim();
                if (name.Length > 0)
                    return name;
            }
        }
        return null;
    }

    private static string? ParseDescriptionLine(string trimmed)
    {
        var lower = trimmed.ToLowerInvariant();
        if (!lower.StartsWith("description") && !lower.StartsWith("描述"))
            return null;

        var colonIndex = trimmed.IndexOf(':');
        // Returns the text after the first colon, e.g. the value part of 'Description . . . : TAP
        // adapter'.
        return colonIndex >= 0 ? trimmed[(colonIndex + 1)..].Trim() : null;
    }

    private static async Task<string> WaitForNewTapAdapterAsync(List<string> beforeNames)
    {
        var deadline = DateTime.UtcNow.AddSeconds(TapInstallTimeoutSecs);
        while (DateTime.UtcNow < deadline)
        {
            var names = await GetTapAdapterNamesAsync();
            // The first name absent from the pre-install snapshot is taken as the new adapter.
            var newName = names.FirstOrDefault(n => !beforeNames.Contains(n));
            if (newName is not null)
                return newName;
            await Task.Delay(500);
        }

        // 超时：回退到第一个非 n2n 的 TAP 网卡
        var fallback = (await GetTapAdapterNamesAsync()).Where(n => n != "n2n").FirstOrDefault();
        return fallback ?? throw new InvalidOperationException("未检测到新安装的 TAP 网卡");
    }

    private static async Task<(bool ok, string error)> RenameAdapterToN2nAsync(string adapterName)
    {
        // The name is embedded in a quoted netsh argument, so a double quote is rejected up front.
        if (adapterName.Contains('"'))
            return (false, "网卡名称包含无法处理的引号");

        var (_, output) = await RunGbkAsync("netsh", $"interface set interface name=\"{adapterName}\" newname=\"n2n\"");
        // Success is judged by rereading the adapter list, not by the command's result. On failure
        // the netsh output is returned as the error.
        return await HasN2nAdapterAsync() ? (true, "") : (false, output);
    }

    private static async Task RunRenameTapVbsAsync(string tapDir)
    {
        var scriptPath = Path.Combine(tapDir, "rename_tap.vbs");
        if (!File.Exists(scriptPath))
            throw new InvalidOperationException("未找到 rename_tap.vbs");

        // Runs the script from the driver folder. A failed run throws.
        var (ok, output) = await RunGbkAsync("cscript", $"//nologo \"{scriptPath}\"");
        if (!ok)
            throw new InvalidOperationException($"备用脚本重命名失败: {output}");
    }
}
