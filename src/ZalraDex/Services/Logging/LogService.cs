/*
 * Writes timestamped, level-tagged lines to brivivio.log in the shared logs folder, rotating it
 * into numbered backups once it reaches 5 MB. Any failure while rotating or writing is swallowed.
 */
using System.IO;
using System.Text;

namespace ZalraDex.Services.Logging;

/// <summary>
/// 轻量文件日志服务，自包含，不依赖 logging 框架；日志目录为 <see cref="AppPaths.LogsDir"/>，
/// 与 EventLogService 共用。超过大小上限时按序号轮转备份。
/// </summary>
public sealed class LogService
{
    private const long MaxFileSizeBytes = 5L * 1024 * 1024; // 5 MB
    private const int MaxBackupFiles = 3;
    private static readonly string LogFile;
    private readonly object _lock = new();

    static LogService()
    {
        // The folder is created once per process here; LogFile is static, so every instance writes
        // the same file.
        LogFile = Path.Combine(AppPaths.LogsDir, "brivivio.log");
        Directory.CreateDirectory(AppPaths.LogsDir);
    }

    public void Debug(string message) => Write("DBG", message);
    public void Info(string message) => Write("INF", message);
    public void Warn(string message) => Write("WRN", message);
    public void Error(Exception? ex, string message)
    {
        Write("ERR", ex is null ? message : $"{message}{Environment.NewLine}{ex}");
    }

    private void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        lock (_lock)
        {
            try
            {
                RotateIfNeeded();
                File.AppendAllText(LogFile, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // 日志写入失败不能影响主业务流程。
            }
        }
    }

    /// <summary>
    /// Runs before each append. Example: the old .3 is deleted and .2 moves to .3, then .1 moves to
    /// .2, then the live file moves to .1. At most three backups remain, and the next append starts
    /// a new file.
    /// </summary>
    private void RotateIfNeeded()
    {
        var info = new FileInfo(LogFile);
        if (!info.Exists || info.Length < MaxFileSizeBytes) return;

        for (var i = MaxBackupFiles; i >= 1; i--)
        {
            var src = i == 1 ? LogFile : $"{LogFile}.{i - 1}";
            var dst = $"{LogFile}.{i}";
            if (i == MaxBackupFiles && File.Exists(dst)) File.Delete(dst);
            if (File.Exists(src)) File.Move(src, dst);
        }
    }
}
