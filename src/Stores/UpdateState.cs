/*
 * Plain data holders for online updates. UpdateState is the runtime state shared by the update
 * entry points. UpdateReadyPersist and UpdateSchedulePersist carry the fields meant to be saved:
 * the downloaded-ready version with its size, plus the last check time, the reason and the
 * per-slot check records.
 */
namespace ZalraDex.Stores;

/// <summary>
/// 在线升级运行态状态容器，多个升级入口共享此状态。
/// </summary>
public sealed class UpdateState
{
    /// <summary>
    /// These are public fields with no store wrapper, so changing them raises no notification.
    /// </summary>
    public bool Available;
    public string Version = "";
    public string Notes = "";
    public string DownloadUrl = "";
    public bool IsChecking;
    public bool IsUpdating;
    public double DownloadProgress;
    public long DownloadedBytes;
    public long TotalBytes;
    public bool UpdateReady;
    public string ReadyVersion = "";
    public bool Checked;
    /// <summary>检查失败原因。</summary>
    public string Error = "";
    /// <summary>升级对话当前是否打开。</summary>
    public bool DialogOpen;
}

/// <summary>持久化"已下载就绪"状态。</summary>
public sealed class UpdateReadyPersist
{
    public bool UpdateReady { get; set; }
    public string ReadyVersion { get; set; } = "";
    public long DownloadSize { get; set; }
}

/// <summary>持久化升级调度：最近检查时间 + 每 slot 已检查记录。</summary>
public sealed class UpdateSchedulePersist
{
    public long LastCheckTimeMs { get; set; }
    public string LastCheckReason { get; set; } = "";
    public Dictionary<string, string> CheckedSlots { get; set; } = new();
}
