/*
 * Checks and installs the engine executable under Engine in the app folder. CheckAsync compares
 * its file version with the server's list for windows and x86_64. InstallAsync streams a chosen
 * version to a temp file, checks its MD5 and swaps it in, keeping the previous file as a rollback
 * copy. Versions are normalised to four parts before any comparison. Failures meant for the user
 * are EdgeUpdateException carrying an I18n key, while HTTP and file errors propagate unchanged.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ZalraDex.Services.Api;

/// <summary>云端的 edge 版本：下载直链与 MD5。</summary>
public sealed record EdgeRemoteVersion(string Version, string Url, string Md5);

/// <summary>检查结果：latest / update_available / no_edge_versions / no_compatible_versions / version_parse_failed。</summary>
public sealed record EdgeCheckOutcome(string Status, EdgeRemoteVersion? Latest)
{
    public bool HasUpdate => Status == "update_available";
}

/// <summary>更新失败；Message 为 I18n 键。</summary>
public sealed class EdgeUpdateException(string messageKey) : Exception(messageKey);

/// <summary>
/// 网络引擎（Engine/edge.exe）云端更新：GET api/brivivio/version-manage/edge-versions?os=windows&amp;arch=x86_64
/// 返回 [{version, os, arch, url, md5}]；下载、MD5 校验后替换本地 edge.exe。
/// </summary>
public sealed class EdgeUpdateApi
{
    private const string Os = "windows";
    private const string Arch = "x86_64";
    private readonly ApiClient _client;
    /// <summary>
    /// There is no client timeout, so a long download is stopped only through the cancellation
    /// token.
    /// </summary>
    private readonly HttpClient _downloadHttp = new() { Timeout = Timeout.InfiniteTimeSpan };

    public EdgeUpdateApi(ApiClient client) => _client = client;

    private static string EdgePath => Path.Combine(AppContext.BaseDirectory, "Engine", "edge.exe");

    /// <summary>本地 edge.exe 的文件版本；缺失或读不出时为 null。</summary>
    public static string? GetLocalVersion()
    {
        try
        {
            // Any error reading the file version also yields null.
            return File.Exists(EdgePath) ? FileVersionInfo.GetVersionInfo(EdgePath).FileVersion : null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<EdgeCheckOutcome> CheckAsync(string localVersion, CancellationToken ct = default)
    {
        // An unparseable local version returns before any request is made.
        if (Parse(localVersion) is not { } local) return new("version_parse_failed", null);
        // A null response counts as an empty list.
        var list = await _client.GetAsync<List<EdgeVersionItem>>("api/brivivio/version-manage/edge-versions",
            new[] { new KeyValuePair<string, string>("os", Os), new KeyValuePair<string, string>("arch", Arch) }, ct) ?? [];
        if (list.Count == 0) return new("no_edge_versions", null);
        var best = list.Where(v => v.Os == Os && v.Arch == Arch && Parse(v.Version) != null && !string.IsNullOrEmpty(v.Url))
            .MaxBy(v => Parse(v.Version));
        if (best is null) return new("no_compatible_versions", null);
        // A missing MD5 becomes empty, which InstallAsync rejects before downloading.
        var remote = new EdgeRemoteVersion(best.Version!, best.Url!, best.Md5 ?? string.Empty);
        return new(Parse(best.Version) > local ? "update_available" : "latest", remote);
    }

    /// <summary>下载 → MD5 校验 → 替换 edge.exe（旧文件留作 edge.exe.old，替换后版本不符则还原）。</summary>
    public async Task InstallAsync(EdgeRemoteVersion version, Action<EdgeInstallStage> onStage, Action<long, long> onProgress, CancellationToken ct = default)
    {
        onStage(EdgeInstallStage.Preparing);
        // Anything but 32 hex digits, the length of an MD5 hex string, fails before any download
        // starts.
        if (version.Md5.Length != 32 || !version.Md5.All(Uri.IsHexDigit)) throw new EdgeUpdateException("about.edgeNoMd5");
        Directory.CreateDirectory(Path.GetDirectoryName(EdgePath)!);
        var temp = EdgePath + ".download";

        onStage(EdgeInstallStage.Downloading);
        // Headers-only completion lets the body stream to disk. Leaving this block closes the temp
        // file before it is hashed.
        using (var resp = await _downloadHttp.GetAsync(version.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length header, onProgress receives -1 as the total.
            var total = resp.Content.Headers.ContentLength ?? -1;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(temp);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                onProgress(done, total);
            }
        }

        onStage(EdgeInstallStage.Verifying);
        string md5;
        // ToHexString yields uppercase, hence the case-insensitive compare.
        await using (var file = File.OpenRead(temp)) md5 = Convert.ToHexString(await MD5.HashDataAsync(file, ct));
        if (!md5.Equals(version.Md5, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temp);
            throw new EdgeUpdateException("about.edgeChecksumFailed");
        }
        onStage(EdgeInstallStage.Verified);

        onStage(EdgeInstallStage.Replacing);
        var old = EdgePath + ".old";
        var hadOld = File.Exists(EdgePath);
        // The current executable moves to .old, overwriting any earlier .old, before the new file
        // takes its place.
        if (hadOld) File.Move(EdgePath, old, true);
        File.Move(temp, EdgePath, true);
        // A version that cannot be read counts as a mismatch, and the previous file is moved back
        // when there was one.
        if (Parse(GetLocalVersion()) != Parse(version.Version))
        {
            if (hadOld) File.Move(old, EdgePath, true);
            throw new EdgeUpdateException("about.edgeVerifyFailed");
        }
    }

    /// <summary>"v1.2.3" / "1.2.3.0" → 四段 Version；解析失败为 null。</summary>
    private static Version? Parse(string? text)
    {
        if (!Version.TryParse((text ?? string.Empty).Trim().TrimStart('v', 'V'), out var v)) return null;
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }

    private sealed class EdgeVersionItem
    {
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("os")] public string? Os { get; set; }
        [JsonPropertyName("arch")] public string? Arch { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("md5")] public string? Md5 { get; set; }
    }
}
