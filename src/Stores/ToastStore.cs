/*
 * Holds the list of visible toasts. Add builds a key from severity, summary, detail and group. It
 * drops a toast whose key equals the previous one within 2000 ms, unless force is set. Otherwise
 * it assigns the next id, appends the toast and notifies. The severity helpers and Copied all go
 * through Add, and Dismiss removes by id.
 */
namespace ZalraDex.Stores;

/// <summary>
/// 单一 toast 状态源。
/// </summary>
public sealed record ToastItem(
    long Id,
    string Severity,
    string Summary,
    string Detail,
    int Life,
    string Group,
    long CreatedAtMs,
    bool Compact = false);

public sealed class ToastStore : Store<List<ToastItem>>
{
    private const int DedupWindowMs = 2000;

    private long _nextId = 1;
    private string _lastKey = string.Empty;
    private long _lastAtMs;

    public ToastStore() : base(new List<ToastItem>()) { }

    public IReadOnlyList<ToastItem> Items => State;

    /// <summary>去重添加。dedup key = $"{severity}|{summary ?? \"\"}|{detail ?? \"\"}|{group}"。</summary>
    public ToastItem? Add(string severity, string? summary, string? detail, int life = 3000, string group = "", bool force = false, bool compact = false)
    {
        var key = $"{severity}|{summary ?? string.Empty}|{detail ?? string.Empty}|{group}";
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Only the last accepted key is compared. A, B, A within two seconds all show. With A at 0
        // ms, a second A at 1500 ms returns null, and an A at 2500 ms shows, because a dropped
        // toast does not move _lastAtMs.
        if (!force && key == _lastKey && (now - _lastAtMs) < DedupWindowMs)
            return null;

        // A forced toast also becomes the new dedup reference.
        _lastKey = key;
        _lastAtMs = now;

        var item = new ToastItem(_nextId++, severity, summary ?? string.Empty, detail ?? string.Empty, life, group, now, compact);
        Mutate(list => list.Add(item));
        return item;
    }

    public void Dismiss(long id)
    {
        Mutate(list => list.RemoveAll(t => t.Id == id));
    }

    public void Show(string severity, string? summary, string? detail, int life = 3000, string group = "", bool force = false)
    {
        Add(severity, summary, detail, life, group, force);
    }

    /// <summary>
    /// These helpers pass an empty group, so they share dedup keys with Show calls that omit the
    /// group.
    /// </summary>
    public void Error(string? detail = null, string? summary = null, int life = 3000, bool force = false) =>
        Add("error", summary, detail, life, force: force);

    public void Warn(string? detail = null, string? summary = null, int life = 3000, bool force = false) =>
        Add("warn", summary, detail, life, force: force);

    public void Success(string? detail = null, string? summary = null, int life = 2000, bool force = false) =>
        Add("success", summary, detail, life, force: force);

    public void Info(string? detail = null, string? summary = null, int life = 3000, bool force = false) =>
        Add("info", summary, detail, life, force: force);

    /// <summary>复制成功 toast：severity:success, detail:msg, life:1500, compact:true, group:'copy'。</summary>
    public void Copied(string detail = "已复制")
    {
        Add("success", null, detail, 1500, "copy", compact: true);
    }
}
