/*
 * Integration tests run the SSH and SFTP services against a real sshd on loopback, and unit tests
 * cover the host store and the pane layout tree. SshdFixture makes keys, picks a free port, writes
 * a config and starts sshd in the foreground. xUnit shares one fixture across AnyScpSshTests and
 * disposes it afterwards, which kills the tmux server and sshd and deletes the folder. The SSH
 * tests subscribe to static Ssh and Sftp events, keep only their own session id, and poll with
 * bounded waits, because output and transfer updates arrive asynchronously.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Renci.SshNet.Common;
using ZalraDex.Models;
using ZalraDex.Pages.AnyScp;
using ZalraDex.Stores;
using static ZalraDex.App.Services;

namespace ZalraDex.Tests;

/// <summary>An sshd on a free 127.0.0.1 port, with a host key and a user key made for the run, as the current user.</summary>
public sealed class SshdFixture : IDisposable
{
    /// <summary>
    /// Assigned by Start, which runs from the constructor and again from ReplaceHostKey, so it is
    /// set once construction finishes.
    /// </summary>
    private Process _sshd = null!;
    /// <summary>
    /// A new temp folder per fixture holds both key pairs, the config, the pid file,
    /// authorized_keys and the tmux socket folder; Dispose deletes it.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("anyscp-sshd-").FullName;
    public SavedHost Host { get; }

    public SshdFixture()
    {
        // When started as root, sshd expects its privilege-separation directory to exist.
        if (Environment.UserName == "root") Directory.CreateDirectory("/run/sshd");
        // -N "" gives an empty passphrase, so the keys load without a prompt; -q keeps ssh-keygen
        // quiet.
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {Dir}/host_key");
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {Dir}/user_key");
        // Only this generated user key can log in, because the config points AuthorizedKeysFile at
        // this copy and turns password login off.
        File.Copy($"{Dir}/user_key.pub", $"{Dir}/authorized_keys");
        // Binding port 0 lets the OS choose a free port, and stopping the listener at once leaves
        // that port for sshd to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // StrictModes no lets sshd accept key files in a temp folder, and UsePAM no lets it
        // authenticate without PAM. SetEnv TMUX_TMPDIR puts every remote tmux socket under Dir, so
        // Dispose can kill exactly that server. internal-sftp serves SFTP from inside sshd.
        File.WriteAllText($"{Dir}/sshd_config", $"""
            ListenAddress 127.0.0.1
            Port {port}
            HostKey {Dir}/host_key
            PidFile {Dir}/sshd.pid
            AuthorizedKeysFile {Dir}/authorized_keys
            PermitRootLogin prohibit-password
            PasswordAuthentication no
            StrictModes no
            UsePAM no
            SetEnv TMUX_TMPDIR={Dir}
            Subsystem sftp internal-sftp
            """);
        Start(port);
        // The saved host logs in as the user running the tests, using the generated private key.
        Host = new SavedHost
        {
            Id = "h1", Host = "127.0.0.1", Port = port, Username = Environment.UserName,
            AuthType = "privateKey", KeyPath = $"{Dir}/user_key",
        };
    }

    private void Start(int port)
    {
        // -D keeps sshd in the foreground, so this Process is the server itself and Kill stops it;
        // -e sends its log to stderr.
        _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {Dir}/sshd_config")
        { RedirectStandardError = true, RedirectStandardOutput = true })!;
        // The empty handler drains stderr so sshd's log output is read as it arrives.
        _sshd.ErrorDataReceived += (_, _) => { };
        _sshd.BeginErrorReadLine();
        // Polls the port every 50 ms until a connect succeeds. After 100 failures, or once sshd
        // has exited, the filter is false and the SocketException leaves the constructor.
        for (var i = 0; ; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (i < 100 && !_sshd.HasExited) { Thread.Sleep(50); }
        }
    }

    /// <summary>The server at the same address comes back with a new host key.</summary>
    public void ReplaceHostKey()
    {
        // Kill(true) ends the whole process tree, including per-connection children, before the
        // host key is regenerated.
        _sshd.Kill(true);
        _sshd.WaitForExit();
        File.Delete($"{Dir}/host_key");
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {Dir}/host_key");
        // Restarts on the same port, so Host still points at the server, which now presents a
        // different host key.
        Start(Host.Port);
    }

    /// <summary>
    /// Runs a command to completion and ignores its exit code; env entries are set over the
    /// inherited environment.
    /// </summary>
    public static void Run(string file, string args, IDictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo(file, args) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        p.WaitForExit();
    }

    public void Dispose()
    {
        // Uses the same TMUX_TMPDIR as the sshd config, so this reaches the tmux server that the
        // tests' sessions started.
        Run("tmux", "kill-server", new Dictionary<string, string> { ["TMUX_TMPDIR"] = Dir });
        // Kill throws InvalidOperationException once the process has already exited, and that is
        // ignored here.
        try { _sshd.Kill(true); } catch (InvalidOperationException) { }
        _sshd.Dispose();
        // An IOException while deleting the folder is ignored, so cleanup does not fail the run.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>
/// Shares one SshdFixture across these tests; the host-key test starts its own server instead,
/// because ReplaceHostKey would disturb the others.
/// </summary>
public sealed class AnyScpSshTests(SshdFixture sshd) : IClassFixture<SshdFixture>
{
    /// <summary>
    /// Polls up to 200 times at 50 ms, about 10 s, then checks once more, so a late success still
    /// passes and a timeout fails with the text in what.
    /// </summary>
    private static async Task Until(Func<bool> done, string what)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done(), what);
    }

    [Fact]
    public async Task ShellEchoesTheBytesSent()
    {
        var output = new StringBuilder();
        var statuses = new List<string>();
        string? sid = null;
        // Output events come for every session and from other threads. Only this session's bytes
        // are appended, under the same lock the wait takes; bytes that arrive before sid is
        // assigned are dropped.
        void OnOutput(string id, byte[] data) { if (id == sid) lock (output) output.Append(Encoding.UTF8.GetString(data)); }
        Ssh.OutputReceived += OnOutput;
        try
        {
            sid = await Ssh.ConnectAsync(sshd.Host, null, null);
            Assert.True(Ssh.HasSession(sid));
            // The shell evaluates 40+2, so zx42 appears only in the command's output and never in
            // the echoed input line.
            Ssh.SendInput(sid, Encoding.UTF8.GetBytes("echo zx$((40+2))\n"));
            await Until(() => { lock (output) return output.ToString().Contains("zx42"); }, "echoed output");
        }
        finally
        {
            Ssh.OutputReceived -= OnOutput;
            // Disconnects even when the wait fails, as long as a session id was obtained.
            if (sid != null) Ssh.Disconnect(sid);
        }
        // Placed after the finally so it checks that Disconnect removed the session.
        Assert.False(Ssh.HasSession(sid!));
    }

    [Fact]
    public async Task AServerKeyOtherThanTheFirstSeenIsRefused()
    {
        using var server = new SshdFixture();
        // One SSH connection and one SFTP session each see the original host key before it is
        // replaced.
        Ssh.Disconnect(await Ssh.ConnectNoPtyAsync(server.Host, null, null));
        Sftp.Close(await Sftp.OpenAsync(server.Host, null, null));
        server.ReplaceHostKey();
        // Same address and port but a new key: both SSH and SFTP must fail with
        // SshConnectionException rather than accept it.
        await Assert.ThrowsAsync<SshConnectionException>(() => Ssh.ConnectNoPtyAsync(server.Host, null, null));
        await Assert.ThrowsAsync<SshConnectionException>(() => Sftp.OpenAsync(server.Host, null, null));
    }

    [Fact]
    public async Task TmuxSessionsAreListedRenamedAndDeletedExactly()
    {
        var sid = await Ssh.ConnectNoPtyAsync(sshd.Host, null, null);
        var panes = new List<string>();
        try
        {
            // Names are sorted, so the comparisons do not depend on the order in which tmux lists
            // sessions.
            async Task<string[]> Names() => (await Ssh.ListTmuxSessionsAsync(sid)).Select(s => s.Name).Order().ToArray();
            panes.Add(await Ssh.OpenTmuxSessionAsync(sid, "work-2", ""));
            // Waits up to about 5 s for work-2 to be listed before opening the second session.
            for (var i = 0; i < 100 && !(await Names()).Contains("work-2"); i++) await Task.Delay(50);
            // "work" must not attach to "work-2" by prefix.
            panes.Add(await Ssh.OpenTmuxSessionAsync(sid, "work", ""));
            for (var i = 0; i < 100 && (await Names()).Length < 2; i++) await Task.Delay(50);
            var listed = await Ssh.ListTmuxSessionsAsync(sid);
            Assert.Equal(new[] { "work", "work-2" }, listed.Select(s => s.Name).Order());
            Assert.All(listed, s => Assert.Equal(1, s.Windows));
            // The target =work: uses tmux's exact-name match, so this reads the option of the
            // session named work and never work-2.
            string Limit() => Ssh.GetClient(sid)!.RunCommand("tmux show-options -v -t '=work:' history-limit").Result.Trim();
            for (var i = 0; i < 100 && Limit() != "50000"; i++) await Task.Delay(50);
            Assert.Equal("50000", Limit());

            // After this delete, deleting or renaming work again must throw, and work-2 must be
            // left alone.
            await Ssh.DeleteTmuxSessionAsync(sid, "work");
            Assert.Equal(new[] { "work-2" }, await Names());
            await Assert.ThrowsAsync<InvalidOperationException>(() => Ssh.DeleteTmuxSessionAsync(sid, "work"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Ssh.RenameTmuxSessionAsync(sid, "work", "x"));
            await Ssh.RenameTmuxSessionAsync(sid, "work-2", "Build.Main");
            // The new name Build.Main is expected to be listed as build-main, lowercased and with
            // the dot turned into a dash.
            Assert.Equal(new[] { "build-main" }, await Names());
        }
        finally
        {
            // Each pane session and then the control session are disconnected, even after a failed
            // assertion.
            foreach (var p in panes) Ssh.Disconnect(p);
            Ssh.Disconnect(sid);
        }
    }

    [Fact]
    public async Task SftpManagesFilesAndTransfersToDone()
    {
        var sid = await Sftp.OpenAsync(sshd.Host, null, null);
        var local = Directory.CreateTempSubdirectory("anyscp-local-").FullName;
        var seen = new List<TransferInfo>();
        // Transfer events are kept for this SFTP session only, under a lock because they come from
        // other threads.
        void OnTransfer(TransferInfo t) { if (t.SftpSessionId == sid) lock (seen) seen.Add(t); }
        Sftp.TransferChanged += OnTransfer;
        try
        {
            // The remote path lies inside the fixture folder on this machine, so the test can
            // prepare and check files with plain File calls.
            var root = $"{sshd.Dir}/remote";
            await Sftp.MkdirPAsync(sid, $"{root}/sub/deep");
            var payload = new byte[200_000];
            // Random bytes make the byte-for-byte comparison after the round trip meaningful.
            Random.Shared.NextBytes(payload);
            File.WriteAllBytes($"{local}/a.bin", payload);

            await Sftp.EnqueueUploadAsync(sid, [$"{local}/a.bin"], root);
            await Until(() => { lock (seen) return seen.Any(t => t.Status == "Completed"); }, "upload done");
            TransferInfo[] up;
            lock (seen) up = seen.ToArray();
            // Distinct keeps first-seen order, so this requires exactly Queued, then InProgress,
            // then Completed, with no other status.
            Assert.Equal(new[] { "Queued", "InProgress", "Completed" }, up.Select(t => t.Status).Distinct());
            // The last event reports the full 200,000 bytes, both as transferred and as the total.
            Assert.Equal(payload.Length, up[^1].BytesTransferred);
            Assert.Equal(payload.Length, up[^1].TotalBytes);

            var entries = await Sftp.ListDirectoryAsync(sid, root);
            // By name a.bin would sort first, so this expects directories to be listed before
            // files.
            Assert.Equal(new[] { "sub", "a.bin" }, entries.Select(e => e.Name));
            Assert.Equal(new[] { "Directory", "File" }, entries.Select(e => e.EntryType));

            // Moves the file into sub under a new name; the download then fetches b.bin into the
            // local folder.
            await Sftp.RenameAsync(sid, $"{root}/a.bin", $"{root}/sub/b.bin");
            lock (seen) seen.Clear();
            await Sftp.EnqueueDownloadAsync(sid, [$"{root}/sub/b.bin"], local);
            await Until(() => { lock (seen) return seen.Any(t => t.Status == "Completed"); }, "download done");
            Assert.Equal(payload, File.ReadAllBytes($"{local}/b.bin"));

            // sub still holds deep and b.bin, so the delete must be recursive to leave root empty.
            await Sftp.DeleteAsync(sid, $"{root}/sub");
            Assert.Empty(await Sftp.ListDirectoryAsync(sid, root));

            // An upload that fails before it opens anything leaves the remote file as it was.
            File.WriteAllText($"{root}/keep.txt", "old");
            File.WriteAllText($"{local}/keep.txt", "new");
            lock (seen) seen.Clear();
            // FileShare.None blocks every other opening of the local file, so the upload ends
            // Failed while the stream stays open.
            using (new FileStream($"{local}/keep.txt", FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                await Sftp.EnqueueUploadAsync(sid, [$"{local}/keep.txt"], root);
                await Until(() => { lock (seen) return seen.Any(t => t.Status == "Failed"); }, "upload failed");
            }
            Assert.Equal("old", File.ReadAllText($"{root}/keep.txt"));

            await Sftp.MkdirPAsync(sid, $"{root}/c");
            // Copying c into itself must throw IOException; WaitAsync caps the wait at 20 s so a
            // copy that never ends fails the test instead of hanging it.
            await Assert.ThrowsAsync<IOException>(() => Sftp.CopyEntriesAsync(sid, [$"{root}/c"], $"{root}/c").WaitAsync(TimeSpan.FromSeconds(20)));

            // Two files of one name edited one after the other each go back to their own path.
            foreach (var d in new[] { "x", "y" })
            {
                await Sftp.MkdirPAsync(sid, $"{root}/{d}");
                File.WriteAllText($"{root}/{d}/conf.txt", d);
                // The editor command true exits at once without changing the file, and the 1 s
                // pause lets each edit finish before the next same-named file opens.
                Sftp.EditExternal(sid, $"{root}/{d}/conf.txt", "true");
                await Task.Delay(1000);
            }
            // x's copy must still read x, with y's content not written back over it.
            Assert.Equal("x", File.ReadAllText($"{root}/x/conf.txt"));
        }
        finally
        {
            Sftp.TransferChanged -= OnTransfer;
            Sftp.Close(sid);
            Directory.Delete(local, true);
        }
    }
}

public sealed class AnyScpStoreTests
{
    [Fact]
    public void HostsAndGroupsAreKeptAndDeleted()
    {
        // Deletes the store file in the real per-user folder, so the test starts from an empty
        // store.
        File.Delete(Services.AppPaths.AnyScpFile);
        var store = new AnyScpStore();
        store.UpsertGroup(new HostGroup { Id = "g1", Name = "prod" });
        store.UpsertHost(new SavedHost { Id = "h1", Host = "10.0.0.1", GroupId = "g1" });
        // The same Id replaces h1 instead of adding a second host.
        store.UpsertHost(new SavedHost { Id = "h1", Host = "10.0.0.2", GroupId = "g1" });
        store.RecordConnection("h1");

        // A new store reads the data back from disk, which shows the changes were saved.
        var reloaded = new AnyScpStore();
        var host = Assert.Single(reloaded.Current.Hosts);
        // The address is the one from the second upsert, and one RecordConnection gives a count of
        // 1.
        Assert.Equal(("10.0.0.2", 1), (host.Host, host.ConnectionCount));
        Assert.Equal("prod", reloaded.FindGroup("g1")?.Name);

        // Deleting the group clears GroupId on its hosts but keeps the hosts; a second delete
        // returns false.
        Assert.True(reloaded.DeleteGroup("g1"));
        Assert.Null(reloaded.Current.Hosts[0].GroupId);
        Assert.False(reloaded.DeleteGroup("g1"));
        Assert.True(reloaded.DeleteHost("h1"));
        // A third store confirms that the host deletion reached the file.
        Assert.Empty(new AnyScpStore().Current.Hosts);
    }
}

public sealed class AnyScpLayoutTests
{
    private static AnyScpSplitNode Split(string direction, AnyScpLayoutNode first, AnyScpLayoutNode second)
        => new() { Direction = direction, First = first, Second = second };

    [Fact]
    public void SplitsAreReplacedAndRemovedInTreeOrder()
    {
        AnyScpLayoutNode layout = new AnyScpPaneNode { SessionId = "a" };
        // Replacing a pane with a split that holds that pane and a new one builds horizontal(a,
        // vertical(b, c)).
        layout = AnyScpLayout.ReplacePane(layout, "a", Split("horizontal", new AnyScpPaneNode { SessionId = "a" }, new AnyScpPaneNode { SessionId = "b" }));
        layout = AnyScpLayout.ReplacePane(layout, "b", Split("vertical", new AnyScpPaneNode { SessionId = "b" }, new AnyScpPaneNode { SessionId = "c" }));
        // The walk visits First before Second, giving a, b, c.
        Assert.Equal(new[] { "a", "b", "c" }, AnyScpLayout.CollectSessionIds(layout));
        Assert.True(AnyScpLayout.ContainsSession(layout, "c"));

        // Removing a promotes its sibling, the vertical split, to the root.
        layout = AnyScpLayout.RemovePane(layout, "a")!;
        var split = Assert.IsType<AnyScpSplitNode>(layout);
        Assert.Equal("vertical", split.Direction);
        Assert.Equal("b", AnyScpLayout.FirstSessionId(layout));
        Assert.False(AnyScpLayout.ContainsSession(layout, "a"));

        // Removing c collapses the split into the pane b, and removing the last pane yields null.
        layout = AnyScpLayout.RemovePane(layout, "c")!;
        Assert.Equal("b", Assert.IsType<AnyScpPaneNode>(layout).SessionId);
        Assert.Null(AnyScpLayout.RemovePane(layout, "b"));
    }
}
