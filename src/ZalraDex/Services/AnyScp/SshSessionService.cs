/*
 * Keeps a registry of live SSH sessions keyed by generated ids and exposes connect, split, tmux
 * management, input, resize and disconnect operations over it. Connect methods build an SshClient
 * with host-key checking, open it on a worker thread and register a Session; split and tmux
 * methods reuse an existing session's client for new shell streams, so several ids can share one
 * connection. Shell output and lifecycle changes leave only through the two events. A client is
 * disposed only when the last session referencing it is removed, whether by Disconnect or by the
 * shell closing.
 */
using System.Collections.Concurrent;
using Renci.SshNet;
using Renci.SshNet.Common;
using ZalraDex.Models;

namespace ZalraDex.Services.AnyScp;

/// <summary>
/// Manages SSH connections and shell streams for anySCP terminals.
/// </summary>
public sealed class SshSessionService
{
    /// <summary>
    /// Shared by worker-thread callbacks and callers; several entries may hold the same SshClient
    /// after splits or tmux opens.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    /// <summary>
    /// Raised with the session id and the raw bytes each time that session's shell receives data.
    /// </summary>
    public event Action<string, byte[]>? OutputReceived;
    /// <summary>
    /// Raised with session id, status ("Connecting", "Connected", "Error", "Disconnecting",
    /// "Disconnected") and an optional error message.
    /// </summary>
    public event Action<string, string, string?>? StatusChanged;

    public bool HasSession(string sessionId) => _sessions.ContainsKey(sessionId);

    public string? GetHostId(string sessionId)
    {
        return _sessions.TryGetValue(sessionId, out var s) ? s.HostId : null;
    }

    public SshClient? GetClient(string sessionId)
    {
        return _sessions.TryGetValue(sessionId, out var s) ? s.Client : null;
    }

    /// <summary>
    /// Returns a copied snapshot, so callers can enumerate it while sessions are added or removed.
    /// </summary>
    public IReadOnlyList<string> ActiveSessionIds =>
        [.. _sessions.Keys];

    public Task<string> ConnectAsync(SavedHost host, string? password, string? keyPassphrase, string? tmuxSessionName = null)
    {
        return Task.Run(() =>
        {
            var client = CreateClient(host, password, keyPassphrase);
            // The id is created before connecting so "Connecting" and "Error" events can carry it,
            // but it is registered only after success; a failed id never appears in HasSession.
            var sessionId = NewSessionId();
            try
            {
                EmitStatus(sessionId, "Connecting");
                client.Connect();
                var shell = client.CreateShellStream("xterm-256color", 80, 24, 0, 0, -1);
                // When a tmux name is given, the launch command is typed into the new shell
                // followed by a newline, as if entered by the user.
                if (!string.IsNullOrEmpty(tmuxSessionName))
                    shell.Write(AnyScpTmux.BuildLaunchCommand(AnyScpTmux.SanitizeName(tmuxSessionName), host.DefaultShell) + "\n");
                RegisterSession(new Session(sessionId, host.Id, client, shell));
                EmitStatus(sessionId, "Connected");
                return sessionId;
            }
            catch (Exception ex)
            {
                // The client is torn down before rethrowing, so a failed attempt leaves no open
                // connection behind.
                DisposeClient(client);
                EmitStatus(sessionId, "Error", ex.Message);
                throw;
            }
        });
    }

    /// <summary>
    /// 不创建 PTY/ShellStream 的纯 SSH 连接，供 SFTP 等非交互式场景使用。
    /// 避免启动交互式 shell 占用了文件传输的 channel。
    /// </summary>
    public Task<string> ConnectNoPtyAsync(SavedHost host, string? password, string? keyPassphrase)
    {
        return Task.Run(() =>
        {
            var client = CreateClient(host, password, keyPassphrase);
            var sessionId = NewSessionId();
            try
            {
                EmitStatus(sessionId, "Connecting");
                client.Connect();
                // 不创建 ShellStream — 纯 SSH 连接，SFTP 用
                _sessions[sessionId] = new Session(sessionId, host.Id, client, null!);
                EmitStatus(sessionId, "Connected");
                return sessionId;
            }
            catch (Exception ex)
            {
                DisposeClient(client);
                EmitStatus(sessionId, "Error", ex.Message);
                throw;
            }
        });
    }

    /// <summary>
    /// 在已有同主机会话上再开一个 PTY 流（用于分屏/新标签），复用同一条 SSH 连接，不重新认证。
    /// </summary>
    public Task<string> SplitSessionAsync(string sourceSessionId, string direction)
    {
        return Task.Run(() =>
        {
            if (!_sessions.TryGetValue(sourceSessionId, out var src))
                throw new InvalidOperationException("源会话不存在或已断开");
            // The new stream rides on the source's client, so disconnecting either id leaves the
            // client open while the other still references it.
            var client = src.Client;
            if (!client.IsConnected)
                throw new InvalidOperationException("连接已断开");

            var newSessionId = NewSessionId();
            var shell = client.CreateShellStream("xterm-256color", 80, 24, 0, 0, -1);
            RegisterSession(new Session(newSessionId, src.HostId, client, shell));
            EmitStatus(newSessionId, "Connected");
            return newSessionId;
        });
    }

    public Task<string> OpenTmuxSessionAsync(string sourceSessionId, string sessionName, string defaultShell)
    {
        return Task.Run(() =>
        {
            if (!_sessions.TryGetValue(sourceSessionId, out var src))
                throw new InvalidOperationException("源会话不存在或已断开");
            var client = src.Client;
            if (!client.IsConnected) throw new InvalidOperationException("连接已断开");
            var tmuxName = AnyScpTmux.SanitizeName(sessionName);
            // Checked after sanitizing, since a name made only of rejected characters would
            // otherwise give an empty tmux target.
            if (tmuxName.Length == 0) throw new InvalidOperationException("tmux session name is empty");
            var sessionId = NewSessionId();
            var shell = client.CreateShellStream("xterm-256color", 80, 24, 0, 0, -1);
            shell.Write(AnyScpTmux.BuildLaunchCommand(tmuxName, defaultShell) + "\n");
            RegisterSession(new Session(sessionId, src.HostId, client, shell));
            EmitStatus(sessionId, "Connected");
            return sessionId;
        });
    }

    public Task<List<TmuxSessionInfo>> ListTmuxSessionsAsync(string sessionId)
    {
        return Task.Run(() =>
        {
            var client = RequireClient(sessionId);
            // A missing tmux exits 127; any failure of list-sessions itself, such as no server
            // running, is masked by "|| true" so it yields an empty list. Only the first three
            // tab-separated fields are parsed below.
            using var cmd = client.CreateCommand("command -v tmux >/dev/null 2>&1 || exit 127; tmux -u list-sessions -F '#{session_name}\t#{session_windows}\t#{session_attached}\t#{session_created}\t#{session_last_attached}' 2>/dev/null || true");
            cmd.Execute();
            if (cmd.ExitStatus == 127)
                throw new InvalidOperationException("tmux is not installed on the remote host");
            if (cmd.ExitStatus != 0)
                throw new InvalidOperationException(cmd.Error.Trim());
            return cmd.Result.Split('\n')
                .Select(line => ParseTmuxSessionLine(line))
                .OfType<TmuxSessionInfo>()
                .ToList();
        });
    }

    public Task RenameTmuxSessionAsync(string sessionId, string oldName, string newName)
    {
        return Task.Run(() =>
        {
            var oldSanitized = AnyScpTmux.SanitizeName(oldName);
            var newSanitized = AnyScpTmux.SanitizeName(newName);
            if (oldSanitized.Length == 0 || newSanitized.Length == 0) throw new InvalidOperationException("tmux session name is empty");
            // The "=" prefix makes tmux match the session name exactly rather than by prefix.
            // has-session silences its stderr, so a missing session fails with a possibly empty
            // error message.
            var command = $"tmux has-session -t {AnyScpTmux.ShellQuote("=" + oldSanitized)} 2>/dev/null && tmux rename-session -t {AnyScpTmux.ShellQuote("=" + oldSanitized)} {AnyScpTmux.ShellQuote(newSanitized)}";
            ExecuteTmuxCommand(sessionId, command);
        });
    }

    public Task DeleteTmuxSessionAsync(string sessionId, string sessionName)
    {
        return Task.Run(() =>
        {
            var name = AnyScpTmux.SanitizeName(sessionName);
            if (name.Length == 0) throw new InvalidOperationException("tmux session name is empty");
            var command = $"tmux has-session -t {AnyScpTmux.ShellQuote("=" + name)} 2>/dev/null && tmux kill-session -t {AnyScpTmux.ShellQuote("=" + name)}";
            ExecuteTmuxCommand(sessionId, command);
        });
    }

    /// <summary>
    /// For example "dev\t2\t1\t..." gives name "dev", 2 windows, attached 1; the empty line after
    /// the final newline has a blank name and returns null, and non-numeric counts fall back to 0.
    /// </summary>
    private static TmuxSessionInfo? ParseTmuxSessionLine(string line)
    {
        var parts = line.Split('\t');
        if (parts.Length == 0) return null;
        var name = parts[0].Trim();
        if (name.Length == 0) return null;
        int.TryParse(parts.Length > 1 ? parts[1] : "", out var windows);
        int.TryParse(parts.Length > 2 ? parts[2] : "", out var attached);
        return new TmuxSessionInfo(name, windows, attached);
    }

    private void ExecuteTmuxCommand(string sessionId, string command)
    {
        var client = RequireClient(sessionId);
        using var cmd = client.CreateCommand(command);
        cmd.Execute();
        if (cmd.ExitStatus != 0) throw new InvalidOperationException(cmd.Error.Trim());
    }

    private SshClient RequireClient(string sessionId)
    {
        // A session whose client has dropped is treated the same as an unknown id.
        if (!_sessions.TryGetValue(sessionId, out var session) || !session.Client.IsConnected)
            throw new InvalidOperationException("连接已断开");
        return session.Client;
    }

    /// <summary>
    /// Does nothing for unknown or shell-less sessions; write failures are reported as an "Error"
    /// status instead of thrown.
    /// </summary>
    public void SendInput(string sessionId, byte[] data)
    {
        if (!_sessions.TryGetValue(sessionId, out var session) || session.Shell is null) return;
        try
        {
            session.Shell.Write(data, 0, data.Length);
            session.Shell.Flush();
        }
        catch (Exception ex)
        {
            EmitStatus(sessionId, "Error", ex.Message);
        }
    }

    public void ResizePty(string sessionId, int cols, int rows)
    {
        if (!_sessions.TryGetValue(sessionId, out var session) || session.Shell is null) return;
        try
        {
            // ShellStream offers no public resize here, so the window-change request is sent
            // through reflection on its internal channel; if the field or method is not found, the
            // call silently does nothing.
            var channelField = typeof(ShellStream).GetField("_channel",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var channelObj = channelField?.GetValue(session.Shell);
            if (channelObj is not null)
            {
                var method = channelObj.GetType().GetMethod("SendWindowChangeRequest",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                method?.Invoke(channelObj, new object[] { (uint)cols, (uint)rows, 0u, 0u });
            }
        }
        catch (Exception ex)
        {
            ZalraDex.App.Services.Log.Warn($"anySCP PTY resize 失败：{ex.Message}");
        }
    }

    public void Disconnect(string sessionId)
    {
        // Removing first means the Closed handler, which also tries to remove, finds nothing and
        // does not emit a second "Disconnected".
        if (!_sessions.TryRemove(sessionId, out var session)) return;
        Task.Run(() =>
        {
            EmitStatus(sessionId, "Disconnecting");
            try
            {
                session.Shell?.Dispose();
                // Runs after the removal, so this session no longer counts; the client is closed
                // only when no remaining session shares it.
                if (!_sessions.Values.Any(s => s.Client == session.Client))
                    DisposeClient(session.Client);
            }
            catch { /* 静默清理 */ }
            EmitStatus(sessionId, "Disconnected");
        });
    }

    public void DisconnectAll()
    {
        // Keys are copied first because Disconnect removes entries during the loop.
        foreach (var id in _sessions.Keys.ToArray())
            Disconnect(id);
    }

    private void RegisterSession(Session session)
    {
        _sessions[session.SessionId] = session;
        if (session.Shell is null) return;
        session.Shell.DataReceived += (_, e) =>
        {
            // Subscriber exceptions are swallowed so they cannot break the SSH library's receive
            // path.
            try { OutputReceived?.Invoke(session.SessionId, e.Data); }
            catch { /* 上层异常不影响连接 */ }
        };
        session.Shell.Closed += (_, _) =>
        {
            // Only the first of this handler and Disconnect to remove the entry performs cleanup
            // and emits the status.
            if (!_sessions.TryRemove(session.SessionId, out var closed)) return;
            EmitStatus(session.SessionId, "Disconnected");
            try
            {
                closed.Shell?.Dispose();
                if (!_sessions.Values.Any(s => s.Client == closed.Client))
                    DisposeClient(closed.Client);
            }
            catch { /* 静默 */ }
        };
    }

    private static SshClient CreateClient(SavedHost host, string? password, string? keyPassphrase)
    {
        PrivateKeyFile? keyFile = null;
        // Key authentication is used only for AuthType "privateKey" with a non-blank path; every
        // other case falls back to password auth, with null passed as an empty string.
        if (host.AuthType == "privateKey" && !string.IsNullOrWhiteSpace(host.KeyPath))
            keyFile = new PrivateKeyFile(host.KeyPath, keyPassphrase ?? "");

        ConnectionInfo info;
        if (keyFile is not null)
        {
            info = new ConnectionInfo(host.Host, host.Port, host.Username,
                new PrivateKeyAuthenticationMethod(host.Username, keyFile));
        }
        else
        {
            info = new ConnectionInfo(host.Host, host.Port, host.Username,
                new PasswordAuthenticationMethod(host.Username, password ?? ""));
        }

        var client = new SshClient(info);
        // The host-key handler is attached before Connect is ever called, so the first handshake
        // is already checked.
        KnownHostStore.Verify(client, host);
        // A missing, zero or negative interval falls back to 30 seconds.
        client.KeepAliveInterval = TimeSpan.FromSeconds(host.KeepAliveInterval is > 0 ? host.KeepAliveInterval!.Value : 30);
        client.ErrorOccurred += (_, e) => ZalraDex.App.Services.Log.Warn($"anySCP SSH 错误：{e.Exception.Message}");
        return client;
    }

    private static void DisposeClient(SshClient client)
    {
        // Disconnect errors are ignored so Dispose always runs.
        try { client.Disconnect(); }
        catch { /* 静默 */ }
        client.Dispose();
    }

    private void EmitStatus(string sessionId, string status, string? message = null)
    {
        StatusChanged?.Invoke(sessionId, status, message);
    }

    /// <summary>
    /// Yields "ssh-" plus the first 12 hex digits of a new GUID, 16 characters in all.
    /// </summary>
    private static string NewSessionId() => "ssh-" + Guid.NewGuid().ToString("N")[..12];

    private sealed record Session(string SessionId, string HostId, SshClient Client, ShellStream Shell);
}

/// <summary>Server host keys by host:port, kept on the first connect; a later connect must present the same key.</summary>
public static class KnownHostStore
{
    private static readonly object Gate = new();

    public static void Verify(BaseClient client, SavedHost host) =>
        client.HostKeyReceived += (_, e) => e.CanTrust = Trust($"{host.Host}:{host.Port}", e.FingerPrintSHA256);

    /// <summary>
    /// Trust on first use: an unseen host:port stores its SHA-256 fingerprint and is accepted, a
    /// seen one is accepted only on an exact match. The lock keeps concurrent connects from
    /// interleaving the file's load, update and save.
    /// </summary>
    private static bool Trust(string hostPort, string fingerprint)
    {
        lock (Gate)
        {
            var known = Storage.JsonFileStore.Load<Dictionary<string, string>>(AppPaths.KnownHostsFile);
            if (known.TryGetValue(hostPort, out var saved)) return saved == fingerprint;
            known[hostPort] = fingerprint;
            Storage.JsonFileStore.Save(AppPaths.KnownHostsFile, known);
            return true;
        }
    }
}
