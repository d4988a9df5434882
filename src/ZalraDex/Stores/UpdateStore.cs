/*
 * Keeps the app's update state. It asks the update API for a newer version, downloads the
 * installer to a temp folder, checks the file and starts it, then exits the app. Checks come from
 * startup, window focus and a 5-minute timer that reads Beijing-time windows and daily slots. All
 * three share one last-check timestamp and per-reason cooldowns. The ready installer and the
 * schedule are saved as JSON under the app root and restored in the constructor, so a finished
 * download survives a restart. When the auto-update setting is on, each throttled check is
 * followed by an automatic download attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using ZalraDex.App;
using ZalraDex.Localization;
using ZalraDex.Services;
using ZalraDex.Services.Api;
using ZalraDex.Services.Edge;
using ZalraDex.Services.Storage;
using ZalraDex.Theming;
using static ZalraDex.App.Services;
using Log = ZalraDex.Services.Edge.Log;

namespace ZalraDex.Stores;

/// <summary>
/// 自动更新状态；同步契约面：版本合法性校验、检查时机调度、Edge 组接入状态。更新包下载/校验/启动外部安装器经
///  <see cref="UpdateApi"/>、<see cref="GroupRpc.GroupIsConnected"/> 与 <c>Process.Start</c> 承接（I/O 详情）。
/// </summary>
public sealed class UpdateStore : Store<UpdateState>
{
    /// <summary>
    /// Group id queried over RPC and in the connected-groups snapshot, and inserted into the
    /// confirm dialog text.
    /// </summary>
    public const string CompanyLanGroupId = "000000013837bf99";
    private const string ReleaseWindowId = "release-evening";
    /// <summary>
    /// Cooldowns in minutes, measured against the single _lastCheckTimeMs. A startup check is
    /// skipped if any check of any reason ran in the last 10 minutes.
    /// </summary>
    private const int StartupCooldownMin = 10;
    private const int FocusCooldownMin = 30;
    private const int ReleaseWindowCooldownMin = 25;

    private readonly UpdateApi _api;
    private DispatcherQueueTimer? _timer;
    /// <summary>
    /// Unix milliseconds of the last check attempt. It is set before the check runs, so a failed
    /// check still uses up the cooldown.
    /// </summary>
    private long _lastCheckTimeMs;
    /// <summary>
    /// Guards PerformCheckAsync against overlap. Silent checks never set State.IsChecking, so that
    /// flag cannot serve here.
    /// </summary>
    private bool _checkRunning;
    /// <summary>
    /// Version already handed to an automatic download, so later checks don't start it again.
    /// </summary>
    private string? _autoTriedVersion;
    /// <summary>
    /// Final installer path. It is set by LoadPersisted for a restored download, and by
    /// DownloadAsync before the transfer begins. InstallReadyUpdate launches whatever is here.
    /// </summary>
    private string? _downloadPath;

    /// <summary>已下载就绪更新包的预期字节数（用于安装时再次校验，防止被截断/替换）。</summary>
    private long _readyDownloadSize;

    private readonly string _readyPath;
    private readonly string _schedulePath;

    /// <summary>焦点触发已命中的槽（槽标识 → 日期键）。凌晨 release 窗口不计入。</summary>
    private Dictionary<string, string> _checkedSlots;

    public UpdateStore(UpdateApi api) : base(new UpdateState())
    {
        _api = api;
        _readyPath = Path.Combine(AppPaths.Root, "update_ready.json");
        _schedulePath = Path.Combine(AppPaths.Root, "update_schedule.json");
        _checkedSlots = new Dictionary<string, string>();
        // Runs in the constructor and writes restored values straight into State, so they are
        // present before the first read.
        LoadPersisted();
    }

    // MARK: 状态可读别名

    public UpdateState S => State;

    public void OpenDialog() => Mutate(s => s.DialogOpen = true);
    public void CloseDialog() => Mutate(s => s.DialogOpen = false);

    public string CurrentVersion => AppTheme.AppVersion;

    /// <summary>
    /// A ready package only counts while it is newer than the running build. After the installer
    /// has run and the app restarts on that version, this turns false.
    /// </summary>
    public bool IsReadyToRelaunch =>
        State.UpdateReady && CompareVersions(State.ReadyVersion, CurrentVersion) > 0;

    /// <summary>
    /// Example: running 1.2.0 with Version 1.3.0 available shows the button. If Version equals the
    /// running version, it does not.
    /// </summary>
    public bool ShowUpdateButton =>
        State.IsUpdating || IsReadyToRelaunch ||
        (State.Available && CompareVersions(State.Version, CurrentVersion) > 0);

    /// <summary>
    /// Precedence is downloading, then ready to relaunch, then available. The label is empty when
    /// no button is shown.
    /// </summary>
    public string UpdateCtaLabel =>
        State.IsUpdating ? "下载中..." : (IsReadyToRelaunch ? "点击重启以更新" : (ShowUpdateButton ? "检查到新版本" : ""));

    // MARK: 版本号处理

    private static string DownloadPathFor(string version)
    {
        // One fixed file name per version in the temp folder, so a retry for the same version
        // reuses and overwrites the same path.
        return Path.Combine(Path.GetTempPath(), "ZalraDexUpdate", "WELMERIO-Setup-" + version + ".exe");
    }

    /// <summary>
    /// 校验下载的安装包是否完整有效：文件存在、可读、MZ 可执行头，且若有预期大小则严格匹配。
    /// 防止残缺或被替换的文件被交给安装器执行（如 Inno Setup 误抛
    /// "filename ... contains an illegal character" 等底层错误）。
    /// </summary>
    private static bool IsInstallerValid(string path, long expectedSize)
    {
        try
        {
            var fi = new FileInfo(path);
            // Anything under 1 MiB is rejected whatever the expected size. An expectedSize of 0
            // skips only the exact-length check.
            if (fi.Length < 1024 * 1024) return false;
            if (expectedSize > 0 && fi.Length != expectedSize) return false;
            using var fs = File.OpenRead(path);
            // The first two bytes must be the MZ executable signature.
            return fs.ReadByte() == 0x4D && fs.ReadByte() == 0x5A; // 'M','Z'
        }
        catch
        {
            // Any I/O failure (missing file, locked file) counts as invalid rather than throwing.
            return false;
        }
    }

    // MARK: 启动时加载持久化状态

    /// <summary>从磁盘恢复就绪更新、检查调度状态；安装包不存在则视为未就绪。</summary>
    private void LoadPersisted()
    {
        try
        {
            var schedule = JsonFileStore.Load<UpdateSchedulePersist>(_schedulePath);
            _lastCheckTimeMs = schedule.LastCheckTimeMs;
            // A null slot map from the file is replaced with an empty one, so later lookups need
            // no null check.
            _checkedSlots = schedule.CheckedSlots ?? new Dictionary<string, string>();

            var persist = JsonFileStore.Load<UpdateReadyPersist>(_readyPath);
            // Restores only a version newer than the running one. Ready 1.3.0 while running 1.3.0
            // falls through and the record is cleared.
            if (persist.UpdateReady && persist.ReadyVersion.Length > 0
                && CompareVersions(persist.ReadyVersion, CurrentVersion) > 0)
            {
                var path = DownloadPathFor(persist.ReadyVersion);
                if (File.Exists(path) && IsInstallerValid(path, persist.DownloadSize))
                {
                    _downloadPath = path;
                    _readyDownloadSize = persist.DownloadSize;
                    State.UpdateReady = true;
                    State.ReadyVersion = persist.ReadyVersion;
                    return;
                }
                else
                {
                    Log.Info("[update] 持久化就绪但安装包丢失或损坏：" + path + "，清除标记等待重新下载");
                    // A present-but-invalid package is deleted so the next download starts clean.
                    TryDelete(path);
                }
            }
            // Reached for a stale or broken ready record. It is overwritten with an empty one so
            // the check is not repeated every start.
            if (persist.UpdateReady)
            {
                ClearReadyPersist();
            }
        }
        catch (Exception ex)
        {
            // On any failure the constructor keeps its defaults: no ready update, zero last-check
            // time, empty slots.
            Log.Error(ex, "[update] 加载更新持久化失败");
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) { Log.Debug("[update] 删除安装包失败（忽略）：" + path + ": " + ex.Message); }
    }

    private void SaveReadyPersist()
    {
        JsonFileStore.Save(_readyPath, new UpdateReadyPersist
        {
            UpdateReady = State.UpdateReady,
            ReadyVersion = State.ReadyVersion,
            DownloadSize = _readyDownloadSize
        });
    }

    private void ClearReadyPersist()
    {
        // A default record has UpdateReady false, which LoadPersisted treats as nothing ready.
        JsonFileStore.Save(_readyPath, new UpdateReadyPersist());
    }

    private void SaveSchedule(string reason)
    {
        // Writes the whole slot map along with the time and reason, so cooldowns and done slots
        // persist across restarts.
        JsonFileStore.Save(_schedulePath, new UpdateSchedulePersist
        {
            LastCheckTimeMs = _lastCheckTimeMs,
            LastCheckReason = reason,
            CheckedSlots = _checkedSlots
        });
    }

    // MARK: 版本比较

    /// <summary>比较两个三段式版本号，返回 -1 / 0 / 1。</summary>
    public static int CompareVersions(string v1, string v2)
    {
        // Parts are compared numerically, and a missing part counts as 0. So "1.2" equals "1.2.0",
        // and "1.10.0" is greater than "1.9.3".
        var p1 = StringToParts(v1);
        var p2 = StringToParts(v2);
        for (int i = 0; i < Math.Max(p1.Length, p2.Length); i++)
        {
            int a = i < p1.Length ? p1[i] : 0;
            int b = i < p2.Length ? p2[i] : 0;
            if (a > b) return 1;
            if (a < b) return -1;
        }
        return 0;
    }

    private static int[] StringToParts(string version)
    {
        // Empty parts are dropped and non-numeric parts become 0. For example, "1.2.0-beta" gives
        // [1, 2, 0].
        return version.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
    }

    // MARK: 检查更新

    public async Task CheckAsync(bool silent = false)
    {
        // Returns immediately while a download or a visible check is in progress.
        if (State.IsUpdating || State.IsChecking) return;

        // Drops a ready marker that the running version has already reached, so it cannot block
        // later checks.
        if (State.UpdateReady && CompareVersions(State.ReadyVersion, CurrentVersion) <= 0)
        {
            Mutate(s => { s.UpdateReady = false; s.ReadyVersion = ""; });
            ClearReadyPersist();
        }

        // Silent checks leave IsChecking and Error alone, so background checks show neither a
        // spinner nor an error.
        if (!silent) Mutate(s => { s.IsChecking = true; s.Error = ""; });

        try
        {
            var manifest = await _api.CheckAsync(CurrentVersion);
            // A null manifest or one not newer than the running version marks the result as
            // checked with nothing available.
            if (manifest is not null && CompareVersions(manifest.Version, CurrentVersion) > 0)
            {
                Mutate(s =>
                {
                    s.Available = true;
                    s.Version = manifest.Version;
                    s.Notes = manifest.Notes;
                    s.DownloadUrl = manifest.DownloadUrl;
                    s.Checked = true;
                });
            }
            else
            {
                Mutate(s =>
                {
                    s.Available = false;
                    s.Version = "";
                    s.Notes = "";
                    s.Checked = true;
                });
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "检查更新失败");
            // A failed silent check is only logged.
            if (!silent) Mutate(s => s.Error = ex.Message);
        }
        finally
        {
            if (!silent) Mutate(s => s.IsChecking = false);
        }
    }

    // MARK: 下载与安装

    public async Task<bool> StartUpdateAsync()
    {
        // Refuses while downloading, while a newer package waits for relaunch, or when there is no
        // URL to fetch.
        if (State.IsUpdating || IsReadyToRelaunch || !State.Available || State.DownloadUrl.Length == 0)
            return false;

        // Without the group connection the user is asked first. Confirming starts DownloadAsync
        // fire-and-forget, and its result never reaches this caller.
        if (!await IsCompanyLanGroupConnectedAsync())
        {
            Log.Info("[update] 未连接公司局域网组，弹窗询问下载方式");
            Confirm.Require(
                I18n.T("updateDialog.companyLanTitle"),
                string.Format(I18n.T("updateDialog.companyLanText"), CompanyLanGroupId),
                I18n.T("updateDialog.companyLanOnline"),
                ConfirmTone.Warn,
                onConfirm: async () => { _ = DownloadAsync(); },
                onClose: () => Log.Info("[update] 用户取消更新下载（未连接公司局域网组）")
            );
            // Here false means the download was deferred to the dialog, not that it failed.
            return false;
        }

        return await DownloadAsync();
    }

    private async Task<bool> DownloadAsync()
    {
        // Checked again because the dialog callback can run after the state has changed.
        if (State.IsUpdating || !State.Available || State.DownloadUrl.Length == 0) return false;

        // Captured now because a successful download clears State.Version.
        var version = State.Version;
        _downloadPath = DownloadPathFor(version);
        Directory.CreateDirectory(Path.GetDirectoryName(_downloadPath)!);
        // Data goes to a .downloading sidecar and is only moved to the final path when complete. A
        // partial file never sits where LoadPersisted or InstallReadyUpdate look.
        var tmpPath = _downloadPath + ".downloading";

        Mutate(s =>
        {
            s.IsUpdating = true;
            s.Error = "";
            s.DownloadProgress = 0;
            s.DownloadedBytes = 0;
            s.TotalBytes = 0;
        });

        try
        {
            await _api.DownloadAsync(State.DownloadUrl, tmpPath, (downloaded, total) =>
            {
                Mutate(s =>
                {
                    s.DownloadedBytes = downloaded;
                    s.TotalBytes = total;
                    // Capped at 99 until the move finishes. Example: 50 of 100 MB gives 50.0. An
                    // unknown total stays at 0.
                    s.DownloadProgress = total > 0 ? Math.Min(99.0, downloaded * 100.0 / total) : 0;
                });
            });
            // The real size is recorded as the expected size, so a later install rejects a
            // truncated or replaced file.
            _readyDownloadSize = new FileInfo(tmpPath).Length;
            // Overwrite replaces any leftover installer of the same version.
            File.Move(tmpPath, _downloadPath, overwrite: true);

            Mutate(s =>
            {
                s.IsUpdating = false;
                s.DownloadProgress = 100;
                s.UpdateReady = true;
                s.ReadyVersion = version;
                s.Available = false;
                s.Version = "";
                s.Notes = "";
            });
            // Persisted so a restart can still offer the relaunch.
            SaveReadyPersist();
            return true;
        }
        catch (Exception ex)
        {
            // Only the temp file is removed; an earlier file at the final path is left alone.
            TryDelete(tmpPath);
            Log.Error(ex, "下载更新失败");
            Mutate(s => { s.IsUpdating = false; s.Error = ex.Message; });
            return false;
        }
    }

    public bool InstallReadyUpdate()
    {
        // A vanished installer clears both the in-memory and the persisted ready marker, so the
        // button falls back to checking.
        if (_downloadPath is null || !File.Exists(_downloadPath))
        {
            Log.Info("[update] 安装包不存在：" + _downloadPath + "，清除就绪标记");
            Mutate(s =>
            {
                s.UpdateReady = false;
                s.ReadyVersion = "";
                s.Error = I18n.T("updateDialog.installerMissing");
            });
            ClearReadyPersist();
            return false;
        }

        // 完整性校验：拒绝残缺文件。Inno Setup 对非法安装包会抛底层错误
        // （如 "filename ... contains an illegal character"），需在交给安装器前拦截。
        if (!IsInstallerValid(_downloadPath, _readyDownloadSize))
        {
            // The file still exists at this point (checked above), so reading its length here does
            // not throw.
            Log.Info($"[update] 安装包完整性校验失败：{_downloadPath}（实际 {new FileInfo(_downloadPath).Length} 字节，期望 {_readyDownloadSize}），清除就绪标记");
            TryDelete(_downloadPath);
            // Reset so a later download records a fresh expected size.
            _readyDownloadSize = 0;
            Mutate(s =>
            {
                s.UpdateReady = false;
                s.ReadyVersion = "";
                s.Error = I18n.T("updateDialog.installerCorrupted");
            });
            ClearReadyPersist();
            return false;
        }

        try
        {
            // Starts the installer through the shell with the arguments "/S /R". An exception
            // leaves the ready marker intact so the user can retry.
            Process.Start(new ProcessStartInfo(_downloadPath, "/S /R") { UseShellExecute = true });
            Mutate(s => { s.UpdateReady = false; s.ReadyVersion = ""; });
            // The marker is cleared before exiting, so the next launch does not offer the same
            // package again.
            ClearReadyPersist();
            App.Services.Window.ExitApp();
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "启动更新安装器失败");
            Mutate(s => s.Error = ex.Message);
            return false;
        }
    }

    private async Task<bool> IsCompanyLanGroupConnectedAsync()
    {
        // Both the RPC and the snapshot read block, so they run on the thread pool.
        return await Task.Run(() =>
        {
            // 主路径：直接向本机 Edge 守护进程查询目标组的实时连接状态。
            try
            {
                var (connected, _) = GroupRpc.GroupIsConnected(CompanyLanGroupId);
                // A "not connected" answer falls through to the snapshot instead of returning
                // false directly.
                if (connected) return true;
            }
            catch (Exception ex) { Log.Debug("[update] 查询公司局域网组连接状态失败，回退快照: " + ex.Message); }
            // 回退：已连接组快照。
            try { return EdgeContextFiles.LoadConnectedGroups().Contains(CompanyLanGroupId); }
            catch (Exception ex) { Log.Debug("[update] 读取已连接组快照失败: " + ex.Message); return false; }
        });
    }

    // MARK: 定时调度

    public void StartScheduler()
    {
        // Calling this again does nothing. On a thread without a dispatcher queue, neither the
        // timer nor the startup check is set up.
        if (_timer is not null) return;
        var queue = DispatcherQueue.GetForCurrentThread();
        if (queue is null) return;

        _timer = queue.CreateTimer();
        _timer.Interval = TimeSpan.FromMinutes(5);
        // Each tick calls the schedule logic. Overlapping ticks are stopped by _checkRunning in
        // PerformCheckAsync.
        _timer.Tick += async (_, _) => await PerformScheduledCheckAsync();
        _timer.Start();

        // Fire-and-forget startup check, skipped if any check ran within the last 10 minutes.
        _ = PerformCheckAsync(reason: "startup", cooldownMinutes: StartupCooldownMin);
    }

    public void NotifyWindowFocused()
    {
        // A focus check runs at most about every 30 minutes, because of the shared timestamp.
        _ = PerformCheckAsync(reason: "focus", cooldownMinutes: FocusCooldownMin);
    }

    internal async Task PerformScheduledCheckAsync(DateTimeOffset? now = null)
    {
        // The now parameter lets a caller fix the time. Otherwise the current UTC time is
        // converted to Beijing time.
        var (isReleaseWindow, slotId, slotKey) = CurrentBeijingSchedule(now ?? DateTimeOffset.UtcNow);
        if (isReleaseWindow)
        {
            // The release window marks no slot and uses only the 25-minute cooldown. With a
            // 5-minute timer, that gives a check about every 25–30 minutes between 18:00 and
            // 20:00.
            await PerformCheckAsync(reason: ReleaseWindowId, cooldownMinutes: ReleaseWindowCooldownMin);
            return;
        }
        // Outside both the window and the slots, a tick does nothing.
        if (slotId is null) return;
        // Each slot checks at most once per date. A stored date key equal to today's skips it.
        if (_checkedSlots.TryGetValue(slotId, out var done) && done == slotKey) return;
        // The slot is marked only if the check actually runs. If a recent focus check blocks it
        // via cooldown, later ticks in the same slot try again.
        await PerformCheckAsync(reason: slotId, cooldownMinutes: FocusCooldownMin,
            markSlot: (slotId, slotKey));
    }

    private async Task PerformCheckAsync(string reason, int cooldownMinutes,
        (string Slot, string Key)? markSlot = null)
    {
        if (_checkRunning) return;
        if (State.IsUpdating || IsReadyToRelaunch) return;

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Example: a 30-minute cooldown needs at least 1,800,000 ms since the last attempt.
        if (now - _lastCheckTimeMs < cooldownMinutes * 60_000L) return;

        _checkRunning = true;
        // Set before awaiting, so triggers that arrive during the check see the new time.
        _lastCheckTimeMs = now;
        try
        {
            await CheckAsync(silent: true);
            if (markSlot is { } slot)
                _checkedSlots[slot.Slot] = slot.Key;
            SaveSchedule(reason);

            // Follows every check that got past the cooldown. It acts only if that check found a
            // version.
            await TryAutoDownloadAsync();
        }
        finally { _checkRunning = false; }
    }

    // 晚间发布窗口：18:00 ~ 20:00（北京时间）。
    // 点检槽：9:30~10:30、13:30~14:30、16:30~17:30、20:30~21:30。
    private static readonly (double Start, double End)[] CheckSlots = new[]
    {
        (9.5, 10.5), (13.5, 14.5), (16.5, 17.5), (20.5, 21.5),
    };

    private static (bool IsReleaseWindow, string? SlotId, string DateKey) CurrentBeijingSchedule(DateTimeOffset now)
    {
        try
        {
            // Uses the Windows time-zone id. If the zone can't be found, the catch returns no
            // window and no slot.
            var bj = TimeZoneInfo.ConvertTime(now,
                TimeZoneInfo.FindSystemTimeZoneById("China Standard Time"));
            var dateKey = bj.ToString("yyyy-MM-dd");
            // Minutes since midnight. Example: 13:45 gives 825, which falls in the slot 810–870
            // ("noon").
            var min = bj.Hour * 60 + bj.Minute;

            // 发布窗口：18:00~20:00。
            if (min >= 18 * 60 && min < 20 * 60)
                return (true, null, dateKey);

            // 点检槽内：前台触发。
            foreach (var (start, end) in CheckSlots)
                if (min >= (int)(start * 60) && min < (int)(end * 60))
                    return (false, SlotIdOf(start), dateKey);
        }
        catch { /* 时区不可用则退回普通冷却 */ }
        // Empty date key and null slot, so the caller skips slot handling.
        return (false, null, "");
    }

    private static string SlotIdOf(double start)
    {
        // Exact double matches work because the inputs come straight from CheckSlots. The 20.5
        // slot falls to the default arm.
        return start switch { 9.5 => "morning", 13.5 => "noon", 16.5 => "afternoon", _ => "night" };
    }

    private async Task TryAutoDownloadAsync()
    {
        // Returns when the user setting turns automatic download off.
        if (!App.Services.Settings.Current.AutoUpdate) return;
        // ShowUpdateButton alone would also be true for a ready package. The UpdateReady test
        // excludes that case.
        if (!ShowUpdateButton || State.UpdateReady) return;
        // Each version is tried automatically once.
        if (_autoTriedVersion == State.Version) return;
        _autoTriedVersion = State.Version;
        // The mark is cleared when StartUpdateAsync returns false and nothing is downloading. That
        // includes the dialog case, so the next check asks again.
        if (!await StartUpdateAsync() && !State.IsUpdating) _autoTriedVersion = null;
    }
}
