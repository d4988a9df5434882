/*
 * Manages SFTP sessions keyed by generated ids and runs file operations and queued transfers on
 * them. Interactive calls such as listing, renaming, copying or deleting run immediately on the
 * thread pool through WithClient. Uploads and downloads become Job objects that are stored in
 * _jobs and written to an unbounded channel, which three worker loops started by the constructor
 * drain. Workers stream data in 32 KiB chunks and report progress through TransferChanged,
 * throttled to one event per 100 ms unless forced. External editing downloads a file to a temp
 * folder, opens it in an editor, and writes it back to the server whenever the local copy changes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading.Channels;
using static ZalraDex.App.Services;
using ZalraDex.Models;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using Renci.SshNet.Common;

namespace ZalraDex.Services.AnyScp;

public sealed class SftpSessionService
{
    /// <summary>
    /// Size of each read/write buffer in the streaming loops, and the buffer size for every CopyTo
    /// call.
    /// </summary>
    private const int ChunkSize = 32 * 1024;
    /// <summary>
    /// Number of worker loops the constructor starts, which is how many transfers can run at the
    /// same time.
    /// </summary>
    private const int MaxConcurrency = 3;
    /// <summary>
    /// Minimum gap between progress events that are not forced; status changes always bypass it.
    /// </summary>
    private const int ProgressThrottleMs = 100;
    /// <summary>
    /// Length of the speed-measurement window: once it has run this long, Snapshot reports the
    /// average speed over it and starts a new one.
    /// </summary>
    private const long SpeedWindowMs = 2000;

    public event Action<TransferInfo>? TransferChanged;
    public event Action<string>? FileEdited;

    private sealed record Session(string SessionId, SftpClient Client);

    /// <summary>
    /// Open clients by session id; a session is added only after Connect succeeds and is removed
    /// first thing in Close.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    /// <summary>
    /// Every transfer ever enqueued, including finished ones, until ClearFinishedTransfers removes
    /// them; ListTransfers, Retry and Cancel look jobs up here.
    /// </summary>
    private readonly ConcurrentDictionary<string, Job> _jobs = new();
    /// <summary>
    /// Several workers read and several callers write, so both single-reader and single-writer
    /// optimisations are turned off.
    /// </summary>
    private readonly Channel<Job> _queue = Channel.CreateUnbounded<Job>(
        new UnboundedChannelOptions { SingleReader = false, SingleWriter = false });

    /// <summary>
    /// Mutable state of one transfer; Kind picks the worker branch, Direction is only carried into
    /// snapshots, and Status moves through Queued, InProgress and one of Completed, Failed or
    /// Cancelled.
    /// </summary>
    private sealed class Job
    {
        public required string TransferId;
        public required string SftpSessionId;
        public required string Name;
        public string Direction = "Upload";
        public string Kind = "UploadFile";
        public string RemotePath = "";
        public string LocalPath = "";
        public string Status = "Queued";
        public string? Error;
        public long BytesTransferred;
        public long TotalBytes;
        public int FilesDone;
        public int FilesTotal;
        public CancellationTokenSource? Cts;
        /// <summary>
        /// Set by Cancel for a job that has not started yet, so a worker that later dequeues it
        /// skips it instead of running it.
        /// </summary>
        public volatile bool CancelRequested;
        /// <summary>
        /// Wall-clock time used only to order ListTransfers newest first; the tick fields use the
        /// monotonic TickCount64 instead.
        /// </summary>
        public readonly long CreatedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        public long LastEmitTick;
        public long WindowStartTick = Environment.TickCount64;
        public long WindowBytes;

        /// <summary>
        /// Builds the public view and, as a side effect, may restart the speed window, so every
        /// call, including those from ListTransfers, can move the measurement.
        /// </summary>
        public TransferInfo Snapshot()
        {
            var now = Environment.TickCount64;
            var elapsed = (now - WindowStartTick) / 1000.0;
            long speed = 0;
            // A window of at least 2 s gives its average and starts a new window; for example,
            // 5,000,000 bytes over 2.5 s reports 2,000,000 B/s.
            if (elapsed >= SpeedWindowMs / 1000.0)
            {
                if (elapsed > 0) speed = (long)(WindowBytes / elapsed);
                WindowStartTick = now;
                WindowBytes = 0;
            }
            else if (elapsed >= 0.05)
            {
                speed = (long)(WindowBytes / elapsed);
            }
            long? eta = null;
            // The ETA rounds seconds up: with 5,000,000 bytes left at 2,000,000 B/s it gives
            // (5,000,000 + 1,999,999) / 2,000,000 = 3. It stays null when the speed is 0 or
            // nothing is left.
            if (speed > 0 && TotalBytes > BytesTransferred)
                eta = (TotalBytes - BytesTransferred + speed - 1) / speed;
            return new TransferInfo(TransferId, SftpSessionId, Name, Direction, Status, Error,
                BytesTransferred, TotalBytes, FilesDone, FilesTotal, speed, eta, CreatedAt);
        }
    }

    public SftpSessionService()
    {
        // Workers run for the service's lifetime because the channel writer is never completed, so
        // ReadAllAsync keeps waiting for more jobs.
        for (var i = 0; i < MaxConcurrency; i++)
            _ = Task.Run(WorkerLoopAsync);
    }

    /// <summary>
    /// Connects on a pool thread and returns an id made of "sftp-" and 12 hex characters. If
    /// Connect throws, the client is disposed and the exception reaches the caller without a
    /// session being registered.
    /// </summary>
    public Task<string> OpenAsync(SavedHost host, string? password, string? keyPassphrase) => Task.Run(() =>
    {
        var sftp = CreateSftpClient(host, password, keyPassphrase);
        var id = "sftp-" + Guid.NewGuid().ToString("N")[..12];
        try { sftp.Connect(); }
        catch { sftp.Dispose(); throw; }
        _sessions[id] = new Session(id, sftp);
        return id;
    });

    public void Close(string sftpSessionId)
    {
        // Removing the session first makes GetClient fail for any later operation on this id.
        // Unknown ids simply return.
        if (!_sessions.TryRemove(sftpSessionId, out var session)) return;
        // Cancel marks queued jobs as cancelled and signals running ones; jobs that have already
        // finished are left as they are.
        foreach (var job in _jobs.Values.Where(j => j.SftpSessionId == sftpSessionId))
            Cancel(job.TransferId);
        // Disposal runs in the background with exceptions swallowed, so Close returns at once even
        // if tearing down the connection is slow.
        _ = Task.Run(() => { try { session.Client.Dispose(); } catch { } });
    }

    public void CloseAll()
    {
        // Copies the keys before looping because Close removes entries from the dictionary being
        // enumerated.
        foreach (var id in _sessions.Keys.ToList()) Close(id);
    }

    /// <summary>
    /// Returns the client's working directory, which is the server's starting directory unless
    /// something has changed it since connecting.
    /// </summary>
    public Task<string> HomeDirAsync(string sftpSessionId) =>
        WithClient(sftpSessionId, sftp => sftp.WorkingDirectory);

    public Task<List<SftpEntry>> ListDirectoryAsync(string sftpSessionId, string path) =>
        WithClient(sftpSessionId, sftp =>
        {
            var list = new List<SftpEntry>();
            foreach (var entry in sftp.ListDirectory(path))
            {
                if (entry.Name is "." or "..") continue;
                list.Add(ToEntry(entry));
            }
            // Directories sort before everything else, then by case-insensitive name; for example,
            // directories "src" and "Docs" and file "a.txt" come out as Docs, src, a.txt.
            list.Sort((a, b) =>
            {
                int r = (a.EntryType != "Directory" ? 1 : 0).CompareTo(b.EntryType != "Directory" ? 1 : 0);
                return r != 0 ? r : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        });

    public Task MkdirPAsync(string sftpSessionId, string path) =>
        WithClient(sftpSessionId, sftp => { MkdirP(sftp, path); return (object?)null; });

    public Task CreateFileAsync(string sftpSessionId, string path) =>
        WithClient(sftpSessionId, sftp =>
        {
            // Creates any missing parent directories first, then opens the path with Create and
            // disposes the handle at once, leaving an empty file.
            var parent = PosixDirName(path);
            if (parent.Length > 0) MkdirP(sftp, parent);
            using var _ = sftp.Create(path);
            return (object?)null;
        });

    public Task RenameAsync(string sftpSessionId, string fromPath, string toPath) =>
        WithClient(sftpSessionId, sftp => { sftp.RenameFile(fromPath, toPath); return (object?)null; });

    public Task DeleteAsync(string sftpSessionId, string path) =>
        WithClient(sftpSessionId, sftp => { DeleteRemote(sftp, path); return (object?)null; });

    /// <summary>
    /// Each source is renamed into targetDir under a name that does not collide yet, so a clash
    /// produces "name (1)" and so on instead of overwriting.
    /// </summary>
    public Task MoveEntriesAsync(string sftpSessionId, string[] sourcePaths, string targetDir) =>
        WithClient(sftpSessionId, sftp =>
        {
            foreach (var src in sourcePaths)
            {
                var name = PosixName(src);
                var target = PosixJoin(targetDir, DeduplicateName(sftp, targetDir, name));
                // Rejects moving an item onto itself or into its own subtree, which is detected by
                // the target starting with the source path plus "/"; sources processed before the
                // failing one stay moved.
                if (src == target || target.StartsWith(src.TrimEnd('/') + "/"))
                    throw new IOException("不能把目录移动到自身内部");
                sftp.RenameFile(src, target);
            }
            return (object?)null;
        });

    /// <summary>
    /// Copies each source to a non-colliding name inside targetDir; the copy streams every file
    /// through this client, because SFTP is used here without any server-side copy.
    /// </summary>
    public Task CopyEntriesAsync(string sftpSessionId, string[] sourcePaths, string targetDir) =>
        WithClient(sftpSessionId, sftp =>
        {
            foreach (var src in sourcePaths)
            {
                var name = PosixName(src);
                var target = PosixJoin(targetDir, DeduplicateName(sftp, targetDir, name));
                // A target inside the source directory would make the recursive copy walk into its
                // own output, so this case throws before anything is copied.
                if (target.StartsWith(src.TrimEnd('/') + "/"))
                    throw new IOException("不能把目录复制到自身内部");
                CopyRemote(sftp, src, target);
            }
            return (object?)null;
        });

    /// <summary>
    /// Sizes are measured at enqueue time so that totals and file counts are known before the
    /// transfer starts; a local path that does not exist makes FileInfo.Length throw and faults the
    /// returned task.
    /// </summary>
    public Task EnqueueUploadAsync(string sftpSessionId, string[] localPaths, string remoteDir) =>
        Task.Run(() =>
        {
            foreach (var raw in localPaths)
            {
                // Trailing separators are trimmed so that a folder like "C:\data\" still yields
                // "data". Paths that yield no name, such as a bare drive root, are skipped.
                var name = Path.GetFileName(raw.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrEmpty(name)) continue;
                var isDir = Directory.Exists(raw);
                var job = new Job
                {
                    TransferId = $"transfer-{Guid.NewGuid():N}",
                    SftpSessionId = sftpSessionId,
                    Name = name,
                    RemotePath = PosixJoin(remoteDir, name),
                    LocalPath = raw,
                    Kind = isDir ? "UploadDir" : "UploadFile",
                };
                if (!isDir)
                {
                    job.TotalBytes = new FileInfo(raw).Length;
                    job.FilesTotal = 1;
                }
                else
                {
                    var (bytes, count) = WalkLocalStats(raw);
                    job.TotalBytes = bytes;
                    job.FilesTotal = count;
                }
                EnqueueJob(job);
            }
        });

    /// <summary>
    /// Needs a live session up front, because each remote path is stat'ed here to choose between a
    /// file job and a directory job and to pre-compute its totals.
    /// </summary>
    public Task EnqueueDownloadAsync(string sftpSessionId, string[] remotePaths, string localDir) =>
        Task.Run(() =>
        {
            var sftp = GetClient(sftpSessionId);
            foreach (var remote in remotePaths)
            {
                var attrs = sftp.GetAttributes(remote);
                var isDir = attrs.IsDirectory;
                var name = PosixName(remote);
                var job = new Job
                {
                    TransferId = $"transfer-{Guid.NewGuid():N}",
                    SftpSessionId = sftpSessionId,
                    Name = name,
                    Direction = "Download",
                    RemotePath = remote,
                    LocalPath = Path.Combine(localDir, name),
                    Kind = isDir ? "DownloadDir" : "DownloadFile",
                };
                if (!isDir)
                {
                    job.TotalBytes = attrs.Size;
                    job.FilesTotal = 1;
                }
                else
                {
                    var (bytes, count) = WalkRemoteStats(sftp, remote);
                    job.TotalBytes = bytes;
                    job.FilesTotal = count;
                }
                EnqueueJob(job);
            }
        });

    /// <summary>
    /// Only Failed or Cancelled jobs can be retried. Progress counters and the speed window are
    /// reset and the same Job object goes back into the channel, keeping its id.
    /// </summary>
    public void Retry(string transferId)
    {
        if (!_jobs.TryGetValue(transferId, out var job)) return;
        if (job.Status is not ("Failed" or "Cancelled")) return;
        job.Error = null;
        job.CancelRequested = false;
        job.BytesTransferred = 0;
        job.FilesDone = 0;
        job.WindowStartTick = Environment.TickCount64;
        job.WindowBytes = 0;
        // The status must be Queued before the job is written, because workers skip any dequeued
        // job in another state.
        job.Status = "Queued";
        job.LastEmitTick = 0;
        Emit(job, force: true);
        _queue.Writer.TryWrite(job);
    }

    /// <summary>
    /// A queued job is only marked, and its channel entry is discarded later by a worker. A running
    /// job is stopped through its token, and the worker then reports Cancelled. Finished jobs are
    /// ignored.
    /// </summary>
    public void Cancel(string transferId)
    {
        if (!_jobs.TryGetValue(transferId, out var job)) return;
        if (job.Status == "Queued") { job.CancelRequested = true; job.Status = "Cancelled"; Emit(job, force: true); }
        else if (job.Status == "InProgress") job.Cts?.Cancel();
    }

    public List<TransferInfo> ListTransfers() =>
        _jobs.Values.OrderByDescending(j => j.CreatedAt).Select(j => j.Snapshot()).ToList();

    /// <summary>
    /// Queued and InProgress jobs are kept. ConcurrentDictionary allows removal while its Values
    /// are being enumerated.
    /// </summary>
    public void ClearFinishedTransfers()
    {
        foreach (var j in _jobs.Values.Where(j =>
            j.Status is "Completed" or "Failed" or "Cancelled"))
            _jobs.TryRemove(j.TransferId, out _);
    }

    /// <summary>
    /// Returns right away. The download, editor launch and watcher setup happen on a pool thread,
    /// and their failures are only logged.
    /// </summary>
    public void EditExternal(string sftpSessionId, string remotePath, string? editor = null)
    {
        var name = PosixName(remotePath);
        // A fresh 8-hex-character subfolder keeps the original file name while keeping separate
        // edits of files with the same name apart.
        var editDir = Path.Combine(Path.GetTempPath(), "anyscp-edit", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(editDir);
        var localPath = Path.Combine(editDir, name);
        _ = Task.Run(() =>
        {
            try
            {
                var sftp = GetClient(sftpSessionId);
                using (var rs = sftp.OpenRead(remotePath))
                using (var fs = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024))
                    rs.CopyTo(fs, ChunkSize);
                // With no editor given, the command "code" is used. Shell execution resolves it,
                // and the quoted path keeps spaces in the file name intact.
                var exe = string.IsNullOrWhiteSpace(editor) ? "code" : editor;
                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = "\"" + localPath + "\"",
                    UseShellExecute = true,
                });
                StartEditWatcher(sftpSessionId, remotePath, localPath);
            }
            catch (Exception ex) { Log.Warn("anySCP 外部编辑失败：" + ex.Message); }
        });
    }

    /// <summary>
    /// Watches only the single temp file, and for 30 minutes writes the whole file back to
    /// remotePath whenever it settles after a change.
    /// </summary>
    private void StartEditWatcher(string sftpSessionId, string remotePath, string localPath)
    {
        var dir = Path.GetDirectoryName(localPath)!;
        var fileName = Path.GetFileName(localPath);
        var watcher = new FileSystemWatcher(dir, fileName)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };

        // 防抖：保存时编辑器会触发多次 Changed/Created 事件
        Timer? debounce = null;
        // Reads with FileShare.ReadWrite so the copy can proceed while the editor still holds the
        // file open. Opening the remote file with Create replaces its contents. FileEdited fires
        // only after a successful copy.
        var upload = new Action(() =>
        {
            try
            {
                var sftp = GetClient(sftpSessionId);
                using (var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite, 64 * 1024, FileOptions.SequentialScan))
                using (var ws = sftp.Open(remotePath, FileMode.Create, FileAccess.Write))
                {
                    fs.CopyTo(ws, ChunkSize);
                    FileEdited?.Invoke(sftpSessionId);
                }
            }
            catch (FileNotFoundException) { }
            catch (IOException) { }
            catch (Exception ex) { Log.Warn("anySCP 编辑回传失败：" + ex.Message); }
        });

        // Each event pushes the one-shot timer 300 ms into the future, so a burst of events
        // produces a single upload 300 ms after the last one.
        var debounced = new Action(() =>
        {
            // Once the 30-minute cleanup has disposed the timer, late events raise
            // ObjectDisposedException, which is ignored.
            try { debounce!.Change(300, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        });

        debounce = new Timer(_ => upload(), null, Timeout.Infinite, Timeout.Infinite);
        watcher.Changed += (_, _) => debounced();
        watcher.Created += (_, _) => debounced();

        // After 30 minutes the watcher and the debounce timer are disposed, and later saves in the
        // editor are no longer uploaded.
        _ = new Timer(_ =>
        {
            watcher.Dispose();
            debounce.Dispose();
        }, null, 30 * 60 * 1000, Timeout.Infinite);
    }

    // ==================== 队列 ====================

    private async Task WorkerLoopAsync()
    {
        // One of three identical loops. Each job is handled by whichever loop dequeues it, and a
        // job can appear in the channel more than once after Retry.
        await foreach (var job in _queue.Reader.ReadAllAsync())
        {
            // Handles jobs that Cancel marked while they were queued; they are normally already
            // Cancelled, so no second event is sent.
            if (job.CancelRequested)
            {
                if (job.Status != "Cancelled") { job.Status = "Cancelled"; Emit(job, force: true); }
                continue;
            }
            // Skips stale channel entries, for example a second copy of a retried job that another
            // worker has already started or finished.
            if (job.Status != "Queued") continue;
            // The token source lives for exactly one run. Cancel reaches it through job.Cts, and
            // it is disposed when the iteration ends.
            using var cts = new CancellationTokenSource();
            job.Cts = cts;
            job.Status = "InProgress";
            // Restarting the speed window here keeps time spent in the queue out of the first
            // speed reading.
            job.WindowStartTick = Environment.TickCount64;
            job.WindowBytes = 0;
            Emit(job, force: true);
            try
            {
                var sftp = GetClient(job.SftpSessionId);
                switch (job.Kind)
                {
                    case "UploadFile": UploadFileStreaming(sftp, job.RemotePath, job.LocalPath, job, cts.Token); break;
                    case "UploadDir": RunUploadDir(sftp, job, cts.Token); break;
                    case "DownloadFile": DownloadFileStreaming(sftp, job.RemotePath, job.LocalPath, job, cts.Token); break;
                    case "DownloadDir": RunDownloadDir(sftp, job, cts.Token); break;
                }
                job.Status = "Completed";
                Emit(job, force: true);
            }
            catch (OperationCanceledException)
            {
                CleanupPartial(job);
                job.Status = "Cancelled";
                Emit(job, force: true);
            }
            catch (Exception ex)
            {
                CleanupPartial(job);
                job.Status = "Failed";
                job.Error = ex.Message;
                Log.Warn("anySCP 传输失败：" + job.Name + "：" + ex.Message);
                Emit(job, force: true);
            }
        }
    }

    /// <summary>
    /// Removes only a partially written single file, and only when some bytes were written.
    /// Directory jobs keep whatever was already transferred, and cleanup errors are swallowed.
    /// </summary>
    private void CleanupPartial(Job job)
    {
        if (job.BytesTransferred == 0) return;
        try
        {
            if (job.Kind == "UploadFile"
                && _sessions.TryGetValue(job.SftpSessionId, out var s) && s.Client.IsConnected)
                s.Client.DeleteFile(job.RemotePath);
            else if (job.Kind == "DownloadFile" && File.Exists(job.LocalPath))
                File.Delete(job.LocalPath);
        }
        catch { }
    }

    /// <summary>
    /// Registering in _jobs before writing to the channel lets ListTransfers and Cancel see the job
    /// before any worker can pick it up.
    /// </summary>
    private void EnqueueJob(Job job)
    {
        _jobs[job.TransferId] = job;
        Emit(job, force: true);
        _queue.Writer.TryWrite(job);
    }

    /// <summary>
    /// Called after every chunk. It adds to both the running total and the current speed window,
    /// then emits a throttled event.
    /// </summary>
    private void Progress(Job job, int bytes)
    {
        job.BytesTransferred += bytes;
        job.WindowBytes += bytes;
        Emit(job);
    }

    /// <summary>
    /// Forced events bypass the 100 ms throttle. Exceptions from subscribers are swallowed so a
    /// faulty handler cannot fail a transfer.
    /// </summary>
    private void Emit(Job job, bool force = false)
    {
        var now = Environment.TickCount64;
        if (!force && now - job.LastEmitTick < ProgressThrottleMs) return;
        job.LastEmitTick = now;
        try { TransferChanged?.Invoke(job.Snapshot()); } catch { }
    }

    // ==================== 流式传输 ====================

    private void UploadFileStreaming(SftpClient sftp, string remotePath, string localPath,
        Job job, CancellationToken token)
    {
        // Opening the remote file with Create replaces any existing file. The token is checked
        // after every 32 KiB read, so cancellation takes effect within one chunk.
        using var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            64 * 1024, FileOptions.SequentialScan);
        using var ws = sftp.Open(remotePath, FileMode.Create, FileAccess.Write);
        var buf = new byte[ChunkSize];
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
        {
            token.ThrowIfCancellationRequested();
            ws.Write(buf, 0, n);
            Progress(job, n);
        }
    }

    private void DownloadFileStreaming(SftpClient sftp, string remotePath, string localPath,
        Job job, CancellationToken token)
    {
        // Creates the local parent folders. FileMode.Create then overwrites an existing local file
        // of the same name.
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
        using var rs = sftp.OpenRead(remotePath);
        using var ws = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024);
        var buf = new byte[ChunkSize];
        int n;
        while ((n = rs.Read(buf, 0, buf.Length)) > 0)
        {
            token.ThrowIfCancellationRequested();
            ws.Write(buf, 0, n);
            Progress(job, n);
        }
    }

    /// <summary>
    /// Only files are walked, so an empty local subfolder produces no remote directory. Each file's
    /// remote parent is created on demand, and FilesDone grows by one per uploaded file.
    /// </summary>
    private void RunUploadDir(SftpClient sftp, Job job, CancellationToken token)
    {
        MkdirP(sftp, job.RemotePath);
        foreach (var (localFile, relative) in WalkLocalFiles(job.LocalPath))
        {
            token.ThrowIfCancellationRequested();
            // Relative paths from WalkLocalFiles already use "/", and the Replace also converts
            // any backslash left inside a name.
            var remoteFile = PosixJoin(job.RemotePath, relative.Replace('\\', '/'));
            var parent = PosixDirName(remoteFile);
            if (parent.Length > 0) MkdirP(sftp, parent);
            UploadFileStreaming(sftp, remoteFile, localFile, job, token);
            job.FilesDone++;
            Emit(job);
        }
    }

    private void RunDownloadDir(SftpClient sftp, Job job, CancellationToken token)
    {
        DownloadDirRecursive(sftp, job.RemotePath, job.LocalPath, job, token,
            new HashSet<string>(StringComparer.Ordinal));
    }

    /// <summary>
    /// The visited set holds remote paths already entered, so a directory reached twice by the same
    /// path string is processed only once.
    /// </summary>
    private void DownloadDirRecursive(SftpClient sftp, string remoteDir, string localDir,
        Job job, CancellationToken token, HashSet<string> visited)
    {
        if (!visited.Add(remoteDir)) return;
        Directory.CreateDirectory(localDir);
        foreach (var entry in sftp.ListDirectory(remoteDir))
        {
            if (entry.Name is "." or "..") continue;
            token.ThrowIfCancellationRequested();
            // Server-supplied names are reduced to their last component, and empty, "." or ".."
            // results are skipped, so every local file lands directly inside localDir.
            var safeName = Path.GetFileName(entry.Name);
            if (safeName is "" or "." or "..") continue;
            var localPath = Path.Combine(localDir, safeName);
            if (entry.IsDirectory)
                DownloadDirRecursive(sftp, entry.FullName, localPath, job, token, visited);
            else
            {
                DownloadFileStreaming(sftp, entry.FullName, localPath, job, token);
                job.FilesDone++;
                Emit(job);
            }
        }
    }

    /// <summary>
    /// Lazy depth-first walk that yields each file with its path relative to root, joined with "/".
    /// It runs twice per upload job, once for the totals and again during the transfer.
    /// </summary>
    private static IEnumerable<(string localFile, string relative)> WalkLocalFiles(string root)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<(DirectoryInfo dir, string relative)>();
        stack.Push((new DirectoryInfo(root), ""));
        while (stack.Count > 0)
        {
            var (dir, relative) = stack.Pop();
            // 目录循环检测：对每一层即将进入的目录做 ResolveLinkTarget
            var resolved = dir.LinkTarget != null
                ? dir.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? dir.FullName
                : dir.FullName;
            // Directories are keyed by their final link target, case-insensitively, so a link loop
            // or two links to the same folder are entered only once.
            if (!visited.Add(resolved)) continue;
            foreach (var file in dir.EnumerateFiles())
                yield return (file.FullName,
                    string.IsNullOrEmpty(relative) ? file.Name : relative + "/" + file.Name);
            foreach (var sub in dir.EnumerateDirectories())
                stack.Push((sub, string.IsNullOrEmpty(relative) ? sub.Name : relative + "/" + sub.Name));
        }
    }

    private static (long bytes, int count) WalkLocalStats(string root)
    {
        long bytes = 0; int count = 0;
        foreach (var (file, _) in WalkLocalFiles(root))
        {
            bytes += new FileInfo(file).Length;
            count++;
        }
        return (bytes, count);
    }

    /// <summary>
    /// Iterative walk of the remote tree. Every entry not flagged as a directory adds its Length to
    /// the byte total and counts as one file.
    /// </summary>
    private (long bytes, int count) WalkRemoteStats(SftpClient sftp, string root)
    {
        long bytes = 0; int count = 0;
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            if (!visited.Add(dir)) continue;
            foreach (var entry in sftp.ListDirectory(dir))
            {
                if (entry.Name is "." or "..") continue;
                if (entry.IsDirectory) stack.Push(entry.FullName);
                else { bytes += entry.Length; count++; }
            }
        }
        return (bytes, count);
    }

    // ==================== 远端文件操作 ====================

    private static void MkdirP(SftpClient sftp, string path)
    {
        // Builds the path from "/" one segment at a time; for "a/b", it checks or creates "/a" and
        // then "/a/b", so relative input is treated as absolute.
        var cur = "";
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            cur += "/" + part;
            if (sftp.Exists(cur))
            {
                // An existing path component that is not a directory stops the walk with an
                // IOException.
                if (!sftp.GetAttributes(cur).IsDirectory)
                    throw new IOException(cur + " 已存在且不是目录");
            }
            else sftp.CreateDirectory(cur);
        }
    }

    /// <summary>
    /// Takes the entry from its parent's listing to tell whether it is a symbolic link. A link is
    /// removed as a file, so deletion never recurses into the link's target.
    /// </summary>
    private static void DeleteRemote(SftpClient sftp, string path)
    {
        var dir = PosixDirName(path);
        var name = PosixName(path);
        var info = sftp.ListDirectory(dir).FirstOrDefault(f => f.Name == name);
        if (info?.IsSymbolicLink == true)
        {
            sftp.DeleteFile(path);
            return;
        }
        // If the entry is missing from the parent listing, GetAttributes decides. Directories are
        // emptied recursively before DeleteDirectory, because it needs an empty directory.
        if (info?.IsDirectory == true || (info == null && sftp.GetAttributes(path).IsDirectory))
        {
            foreach (var entry in sftp.ListDirectory(path))
            {
                if (entry.Name is "." or "..") continue;
                DeleteRemote(sftp, entry.FullName);
            }
            sftp.DeleteDirectory(path);
        }
        else sftp.DeleteFile(path);
    }

    private static void CopyRemote(SftpClient sftp, string source, string target)
    {
        if (sftp.GetAttributes(source).IsDirectory)
        {
            // An existing target directory is reused, so the contents merge into it.
            if (!sftp.Exists(target)) sftp.CreateDirectory(target);
            foreach (var entry in sftp.ListDirectory(source))
            {
                if (entry.Name is "." or "..") continue;
                CopyRemote(sftp, entry.FullName, PosixJoin(target, entry.Name));
            }
        }
        else
        {
            using var rs = sftp.OpenRead(source);
            using var ws = sftp.OpenWrite(target);
            rs.CopyTo(ws, ChunkSize);
        }
    }

    /// <summary>
    /// Tries name, then "name (1)" up to "name (999)". After 999 rounds the last candidate is
    /// returned without an existence check.
    /// </summary>
    private static string DeduplicateName(SftpClient sftp, string dir, string name)
    {
        var current = name;
        for (var i = 1; i <= 999; i++)
        {
            if (!sftp.Exists(PosixJoin(dir, current))) break;
            current = $"{name} ({i})";
        }
        return current;
    }

    // ==================== 条目/权限 ====================

    private static SftpEntry ToEntry(ISftpFile file)
    {
        // Rebuilds the Unix mode bits from the attribute flags: 0x1C0 for owner, 0x038 for group,
        // 0x007 for others, plus setuid 0x800, setgid 0x400 and sticky 0x200.
        var a = file.Attributes;
        uint mode = 0;
        if (a.OwnerCanRead) mode |= 0x100;
        if (a.OwnerCanWrite) mode |= 0x080;
        if (a.OwnerCanExecute) mode |= 0x040;
        if (a.GroupCanRead) mode |= 0x020;
        if (a.GroupCanWrite) mode |= 0x010;
        if (a.GroupCanExecute) mode |= 0x008;
        if (a.OthersCanRead) mode |= 0x004;
        if (a.OthersCanWrite) mode |= 0x002;
        if (a.OthersCanExecute) mode |= 0x001;
        if (a.IsUIDBitSet) mode |= 0x800;
        if (a.IsGroupIDBitSet) mode |= 0x400;
        if (a.IsStickyBitSet) mode |= 0x200;
        uint permissions = mode & 0xFFF;
        var entryType = file.IsDirectory ? "Directory"
            : file.IsSymbolicLink ? "Symlink"
            : file.IsRegularFile ? "File" : "Other";
        // Times in or before 1970 are reported as null rather than as a Unix timestamp.
        long? modifiedAt = file.LastWriteTime.Year <= 1970
            ? null : new DateTimeOffset(file.LastWriteTime).ToUnixTimeSeconds();
        return new SftpEntry(file.Name, file.FullName, entryType,
            (ulong)Math.Max(0L, file.Length), permissions, FormatPermissions(permissions),
            modifiedAt, file.IsSymbolicLink);
    }

    /// <summary>
    /// Bit 0x100 &gt;&gt; i selects each of the nine rwx positions; for example, mode 0x1ED (octal
    /// 755) gives "rwxr-xr-x". The special bits are not shown.
    /// </summary>
    private static string FormatPermissions(uint mode)
    {
        const string rwx = "rwxrwxrwx";
        var chars = new char[9];
        for (var i = 0; i < 9; i++)
            chars[i] = ((mode & (256u >> i)) != 0) ? rwx[i] : '-';
        return new string(chars);
    }

    // ==================== 辅助 ====================

    private Task<T> WithClient<T>(string sftpSessionId, Func<SftpClient, T> action) =>
        Task.Run(() => { var sftp = GetClient(sftpSessionId); return action(sftp); });

    private static SftpClient CreateSftpClient(SavedHost host, string? password, string? keyPassphrase)
    {
        // Key authentication is used only when AuthType is "privateKey" and a key path is set. In
        // every other case password authentication is used, with an empty password if none is
        // given.
        var key = host.AuthType == "privateKey" && !string.IsNullOrWhiteSpace(host.KeyPath)
            ? new PrivateKeyFile(host.KeyPath, keyPassphrase ?? "") : null;
        var info = key != null
            ? new ConnectionInfo(host.Host, host.Port, host.Username,
                new PrivateKeyAuthenticationMethod(host.Username, key))
            : new ConnectionInfo(host.Host, host.Port, host.Username,
                new PasswordAuthenticationMethod(host.Username, password ?? ""));
        // The keep-alive interval comes from the host when it is positive, otherwise 30 seconds.
        var sftp = new SftpClient(info)
        {
            KeepAliveInterval = TimeSpan.FromSeconds(
                host.KeepAliveInterval is > 0 and var i ? i : 30),
        };
        KnownHostStore.Verify(sftp, host);
        sftp.ErrorOccurred += (_, e) => Log.Warn("anySCP SFTP 错误：" + e.Exception.Message);
        return sftp;
    }

    private SftpClient GetClient(string sftpSessionId)
    {
        // Fails both for unknown or closed ids and for sessions whose connection has dropped, so
        // every operation and worker run fails fast with the same message.
        if (!_sessions.TryGetValue(sftpSessionId, out var s) || !s.Client.IsConnected)
            throw new InvalidOperationException("SFTP 连接已断开");
        return s.Client;
    }

    /// <summary>
    /// Returns the last segment after trailing slashes are removed: "/a/b/" gives "b", and "/"
    /// gives an empty string.
    /// </summary>
    private static string PosixName(string path) =>
        path.TrimEnd('/').Split('/').Last();

    /// <summary>
    /// "/a/b/" gives "/a". A top-level path such as "/a", or a path with no slash at all, gives
    /// "/".
    /// </summary>
    private static string PosixDirName(string path)
    {
        var p = path.TrimEnd('/');
        var idx = p.LastIndexOf('/');
        return idx > 0 ? p[..idx] : "/";
    }

    /// <summary>
    /// Avoids a double slash at the root: ("/", "x") gives "/x", and ("/a/", "x") gives "/a/x".
    /// </summary>
    private static string PosixJoin(string dir, string name) =>
        dir == "/" ? "/" + name : dir.TrimEnd('/') + "/" + name;
}
