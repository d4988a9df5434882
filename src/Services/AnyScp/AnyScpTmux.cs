/*
 * Turns host details into tmux session names and builds the remote command that attaches to one,
 * plus a per-host store of the chosen connect mode. Every name passes through SanitizeName.
 * SameName also treats a host's older "anyscp-{user}-{source}" name as equal to its current short
 * base name. ResolveName and NextAvailableName apply that rule to a listed set of sessions, to
 * reuse an existing one or pick a free suffix. BuildLaunchCommand quotes the chosen name into a
 * shell line.
 */
using ZalraDex.Models;

namespace ZalraDex.Services.AnyScp;

public sealed record TmuxSessionInfo(string Name, int Windows, int Attached);

public sealed record TmuxConnectPreference(string Mode, string? SessionName);

public static class AnyScpTmux
{
    public const string DefaultChoice = "__anyscp_default_tmux_session__";

    public static string SanitizeName(string? value)
    {
        var builder = new System.Text.StringBuilder(value?.Trim().Length ?? 0);
        foreach (var ch in value?.Trim() ?? "")
        {
            // Letters, digits, '-' and '_' are kept and lowercased, '.' and whitespace become '-',
            // and everything else is dropped, so " My.Host  A " becomes "my-host--a" here.
            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_')
                builder.Append(char.ToLowerInvariant(ch));
            else if (ch is '.' || char.IsWhiteSpace(ch))
                builder.Append('-');
        }

        var name = builder.ToString();
        // A single Replace turns "---" into "--", so it loops until no pair is left; "my-host--a"
        // ends as "my-host-a".
        while (name.Contains("--", StringComparison.Ordinal))
            name = name.Replace("--", "-", StringComparison.Ordinal);
        name = name.Trim('-');
        // Null or fully dropped input falls back to a fixed name, so the result is never empty;
        // longer names keep their first 72 characters.
        if (name.Length == 0) return "anyscp-session";
        return name.Length <= 72 ? name : name[..72];
    }

    public static string BaseName(SavedHost host)
    {
        // The server host is already present in AnyScp and displayed beside the tmux dropdown.
        // Keep the default session name short enough for narrow panes.
        return SanitizeName(SourceName(host));
    }

    public static string LegacyBaseName(SavedHost host)
        => SanitizeName($"anyscp-{(string.IsNullOrWhiteSpace(host.Username) ? "user" : host.Username)}-{SourceName(host)}");

    /// <summary>
    /// Uses DisplayName when non-empty, else Host, else the literal "host"; a whitespace-only
    /// display name still wins and sanitizes to the fallback name.
    /// </summary>
    private static string SourceName(SavedHost host)
        => !string.IsNullOrEmpty(host.DisplayName) ? host.DisplayName : (string.IsNullOrEmpty(host.Host) ? "host" : host.Host);

    public static string DisplayName(string? name, SavedHost host)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var clean = SanitizeName(name);
        return clean == LegacyBaseName(host) ? BaseName(host) : clean;
    }

    public static bool SameName(string? left, string? right, SavedHost host)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        var a = SanitizeName(left);
        var b = SanitizeName(right);
        if (a == b) return true;
        var currentBase = BaseName(host);
        var legacyBase = LegacyBaseName(host);
        // Besides exact equality, only this host's current and legacy base names cross-match, in
        // either order.
        return (a == currentBase && b == legacyBase) || (a == legacyBase && b == currentBase);
    }

    public static string ResolveName(string? name, SavedHost host, IReadOnlyList<TmuxSessionInfo> sessions)
    {
        var requestedName = SanitizeName(name);
        if (requestedName.Length == 0) return "";

        // Historical migration: older builds named an empty field
        // `anyscp-{username}-{host}`. If that legacy session already exists, keep using it
        // instead of creating a second session after the client removes the "anyscp-" prefix.
        var existing = sessions.FirstOrDefault(session => SameName(session.Name, requestedName, host));
        // Returns the session's own listed name, so a request for "web" while "anyscp-root-web"
        // runs for that host reuses the running session instead of creating a second one.
        return existing?.Name ?? requestedName;
    }

    public static string NextAvailableName(string baseName, IReadOnlyList<TmuxSessionInfo> sessions, SavedHost host)
    {
        var cleanBaseName = SanitizeName(baseName);
        if (!sessions.Any(session => SameName(session.Name, cleanBaseName, host))) return cleanBaseName;

        // Start at -2 because the unsuffixed name counts as -1. cmd2, cmd3, cmd4 ...
        for (var number = 2; number < 1_000; number++)
        {
            var candidate = SanitizeName($"{cleanBaseName}-{number}");
            if (!sessions.Any(session => SameName(session.Name, candidate, host))) return candidate;
        }

        // Once base-2 through base-999 are all taken, a Unix-millisecond suffix is used without
        // checking the list.
        return SanitizeName($"{cleanBaseName}-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
    }

    public static string HostKey(SavedHost host)
        => !string.IsNullOrEmpty(host.Id) ? host.Id : $"{host.Username}@{host.Host}:{host.Port}";

    public static string BuildLaunchCommand(string sessionName, string defaultShell)
    {
        var shell = string.IsNullOrWhiteSpace(defaultShell) ? "exec ${SHELL:-sh}" : "exec " + ShellQuote(defaultShell);
        var session = ShellQuote(sessionName);
        // The '=' prefix makes tmux match the name exactly instead of by prefix, so "web" cannot
        // resolve to an existing "web-2".
        var target = ShellQuote("=" + sessionName);
        var optionTarget = ShellQuote("=" + sessionName + ":");
        // If tmux is missing, && short-circuits to the fallback shell; otherwise the subshell
        // creates the session detached when absent, sets mouse off and a 50000-line history on it,
        // appends a global terminal override and execs attach, and the fallback runs only if the
        // subshell exits non-zero.
        return "command -v tmux >/dev/null 2>&1 && " +
               $"(tmux has-session -t {target} 2>/dev/null || tmux new-session -d -s {session}; " +
               "tmux set-option -t " + optionTarget + " mouse off 2>/dev/null; " +
               "tmux set-option -t " + optionTarget + " history-limit 50000 2>/dev/null; " +
               "tmux set-option -ga terminal-overrides ',xterm*:smcup@:rmcup@' 2>/dev/null; " +
               "exec tmux attach-session -t " + target + ") || " + shell;
    }

    public static string ShellQuote(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length + 2);
        builder.Append('\'');
        foreach (var ch in value)
        {
            // Each quote becomes '\'' (close, escaped quote, reopen), so it's becomes 'it'\''s',
            // one literal word to the shell.
            if (ch == '\'') builder.Append("'\\''");
            else builder.Append(ch);
        }
        builder.Append('\'');
        return builder.ToString();
    }
}

public static class TmuxPreferenceStore
{
    public static Dictionary<string, TmuxConnectPreference> Load()
        => Storage.JsonFileStore.Load<Dictionary<string, TmuxConnectPreference>>(AppPaths.TmuxPrefsFile);

    public static TmuxConnectPreference? Get(SavedHost host)
        => Load().TryGetValue(AnyScpTmux.HostKey(host), out var preference) ? preference : null;

    public static void Save(SavedHost host, TmuxConnectPreference preference)
    {
        var prefs = Load();
        // Read-modify-write of the whole file: this host's entry is replaced and every other entry
        // is written back as loaded.
        prefs[AnyScpTmux.HostKey(host)] = preference;
        Storage.JsonFileStore.Save(AppPaths.TmuxPrefsFile, prefs);
    }
}
