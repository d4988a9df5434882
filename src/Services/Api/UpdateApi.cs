/*
 * Checks the update server for a newer Windows x86_64 build and streams the package to disk.
 * CheckAsync builds the query from the configured API base URL, treats HTTP 204 as already up to
 * date, and otherwise passes the JSON to FromJson. FromJson yields a manifest only when both a
 * version and a download URL are present. DownloadAsync is independent of the check and uses its
 * own client with no timeout, so only the cancellation token stops a stalled download.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace ZalraDex.Services.Api;

/// <summary>更新接口返回的清单（version/notes/下载直链）。</summary>
public sealed record UpdateManifest(string Version, string Notes, string DownloadUrl);

/// <summary>
/// 自动更新：查询服务端是否有新版本 + 下载更新包。
/// 接口：GET /api/brivivio/version-manage/check-version?current_version=&amp;os=windows&amp;arch=x86_64。
/// 该端点公开（不带 JWT），无新版本返回 HTTP 204（无 body，无版本对象），
/// 有新版本返回:
/// { "version":"2.0.2","notes":"...","pub_date":"...","force_update":false,
///   "platforms": { "windows-x86_64": { "url":"https://...", ... } } }
/// </summary>
public sealed class UpdateApi
{
    // 检查版本：小接口，30s 超时够用
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    // 下载大文件流式写盘；不设总超时，由调用方取消控制
    private readonly HttpClient _downloadHttp = new() { Timeout = Timeout.InfiniteTimeSpan };

    public async Task<UpdateManifest?> CheckAsync(string currentVersion, CancellationToken ct = default)
    {
        var url = ZalraDex.App.Services.Settings.Current.ApiBaseUrl.TrimEnd('/')
                  + "/api/brivivio/version-manage/check-version?current_version=" + Uri.EscapeDataString(currentVersion)
                  + "&os=windows&arch=x86_64";

        // Headers-only completion lets the 204 check run before any body is read; the response is
        // disposed on every path.
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);

        // 已是最新版本：接口返回 204 No Content（无 body、无版本对象）
        if (resp.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return null;
        }

        // Any other non-success status throws HttpRequestException here, so callers see errors as
        // exceptions, distinct from a null "no update".
        resp.EnsureSuccessStatusCode();

        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        return FromJson(doc.RootElement);
    }

    /// <summary>解析清单 JSON：无新版本（version 为空）返回 null。</summary>
    internal static UpdateManifest? FromJson(JsonElement root)
    {
        // GetString throws if "version" holds a non-string value such as a number; a JSON null or
        // a missing property counts as empty.
        var version = root.TryGetProperty("version", out var v) ? v.GetString() ?? string.Empty : string.Empty;
        if (version.Length == 0)
        {
            return null;
        }

        var notes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? string.Empty : string.Empty;
        var downloadUrl = string.Empty;
        // Only the "windows-x86_64" entry is read; when it is missing, a manifest with a version
        // still returns null below.
        if (root.TryGetProperty("platforms", out var platforms)
            && platforms.ValueKind == JsonValueKind.Object
            && platforms.TryGetProperty("windows-x86_64", out var platform)
            && platform.TryGetProperty("url", out var url))
        {
            downloadUrl = url.GetString() ?? string.Empty;
        }

        if (downloadUrl.Length == 0)
        {
            return null;
        }

        return new UpdateManifest(version, notes, downloadUrl);
    }

    /// <summary>下载更新包到 destPath，onProgress(已下载, 总字节) 上报进度；总字节未知时为 -1。</summary>
    public async Task DownloadAsync(string url, string destPath, ProgressCallback? onProgress, CancellationToken ct = default)
    {
        const int bufferSize = 81920;

        using var resp = await _downloadHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // -1 marks an unknown length, which disables the completeness check at the end.
        long total = resp.Content.Headers.ContentLength ?? -1;

        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        // FileMode.Create overwrites any existing file, and FileShare.None blocks other opens
        // until the download finishes.
        await using var dst = new FileStream(destPath, FileMode.Create,
            FileAccess.Write, FileShare.None, bufferSize, useAsync: true);

        var buffer = new byte[bufferSize];
        long downloaded = 0;
        int read;
        while ((read = await src.ReadAsync(buffer, ct)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, read), ct);
            downloaded += read;
            onProgress?.Invoke(downloaded, total);
        }

        // A length mismatch means the stream ended early, for example 500 of 1000 bytes; the
        // partly written file stays at destPath.
        if (total > 0 && downloaded != total)
            throw new IOException($"下载不完整：已接收 {downloaded} / {total} 字节，连接可能中断，请重试");
    }

    public delegate void ProgressCallback(long downloaded, long total);
}
