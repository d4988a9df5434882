/*
 * Appends one JSON object per line to events.log and trims the file back to its newest 500 lines
 * whenever it exceeds 800. Reads it back newest first, capped at 500 records. Log, ReadLogs and
 * Clear share one static lock, and each swallows its own failures after trying to report them to
 * the development log.
 */
using System.Text.Json;

namespace ZalraDex.Services.Logging;

/// <summary>
/// 前端事件日志（events.log，JSONL）：
/// 写入失败只降级记录、不抛异常不影响主流程。
/// 与 <see cref="LogService"/>（brivivio.log 开发日志）是两个独立面。
/// </summary>
public class EventLogService
{
    /// <summary>
    /// Static, so every instance serialises its access to the same file.
    /// </summary>
    private static readonly object Lock = new();

    public string FilePath { get; } = Path.Combine(AppPaths.LogsDir, "events.log");

    public void Log(string type, string message)
    {
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(AppPaths.LogsDir);
                // Built by hand; JsonEscape supplies the escaped body of each string, so quotes,
                // backslashes and control characters cannot break the line.
                var json = $"{{\"timestamp\":\"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\",\"type\":\"{JsonEscape(type)}\",\"message\":\"{JsonEscape(message)}\"}}";
                File.AppendAllText(FilePath, json + Environment.NewLine);

                // 超过 800 行时保留最新 500 行
                var lines = File.ReadAllLines(FilePath);
                if (lines.Length > 800)
                    File.WriteAllLines(FilePath, lines[^500..]);
            }
        }
        catch (Exception ex)
        {
            // 事件日志自身失败只降级，记入开发日志。
            try { App.Services.Log.Warn($"[event] 写入失败: {ex.Message}"); } catch { }
        }
    }

    public List<EventRecord> ReadLogs()
    {
        var result = new List<EventRecord>();
        try
        {
            lock (Lock)
            {
                if (!File.Exists(FilePath)) return result;
                using var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Only the last 1 MiB is read. The seek may land mid-line; that partial first line
                // fails to parse and is skipped by the inner catch.
                if (fs.Length > 1024 * 1024) fs.Seek(-(1024 * 1024), SeekOrigin.End);
                using var reader = new StreamReader(fs);
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(line);
                        var root = doc.RootElement;
                        // A timestamp in another format still adds the record, with DateTime's
                        // default value; a missing property throws and drops the whole line.
                        DateTime.TryParseExact(root.GetProperty("timestamp").GetString() ?? "", "yyyy-MM-dd HH:mm:ss",
                            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var ts);
                        result.Add(new EventRecord(ts, root.GetProperty("type").GetString() ?? "", root.GetProperty("message").GetString() ?? ""));
                    }
                    catch { }
                }
            }
            // The file holds the oldest entries first, so reversing puts the newest first and
            // RemoveRange keeps the newest 500.
            result.Reverse();
            if (result.Count > 500) result.RemoveRange(500, result.Count - 500);
        }
        catch (Exception ex)
        {
            try { App.Services.Log.Warn($"[event] 读取失败: {ex.Message}"); } catch { }
        }
        return result;
    }

    public void Clear()
    {
        try
        {
            lock (Lock)
            {
                File.WriteAllText(FilePath, string.Empty);
            }
        }
        catch (Exception ex)
        {
            try { App.Services.Log.Warn($"[event] 清空失败: {ex.Message}"); } catch { }
        }
    }

    private static string JsonEscape(string s)
    {
        var t = JsonSerializer.Serialize(s ?? "");
        // Serialize wraps the string in quotes; removing the first and last character leaves only
        // the escaped content.
        return t.Substring(1, t.Length - 2);
    }
}

public sealed record EventRecord(DateTime Timestamp, string Type, string Message);
