using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Velopack.Sources;

namespace WelneZo;

/// <summary>
/// Velopack downloader that keeps partial packages in CacheDir, resumes them with HTTP Range
/// requests and checks finished packages against their SHA-256 before handing them over.
/// </summary>
public sealed class ResumableDownloader(string userAgent, string? cacheDir, Action<string> log, HttpMessageHandler? handler = null) : IFileDownloader
{
    /// <summary>Asset file name to SHA-256 hex; names not listed are not checked here.</summary>
    public Dictionary<string, string> ExpectedSha256 { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string CacheDir { get; } = cacheDir ?? UpdateConfig.CacheDir;

    public async Task DownloadFile(string url, string targetFile, Action<int> progress, IDictionary<string, string>? headers = null, double timeout = 30, CancellationToken cancelToken = default)
    {
        // The asset name is the last path segment; Velopack's own target ends in .partial.
        var name = Uri.UnescapeDataString(new Uri(url).Segments[^1]);
        // The partial file is named after the asset alone, so it survives between calls and a
        // later call for the same asset name resumes it, whatever the host.
        var partial = Path.Combine(CacheDir, name);
        Directory.CreateDirectory(CacheDir);
        using var http = Client(headers, timeout);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        long have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // Asks for bytes from `have` to the end; nothing is requested ahead of an empty or missing
        // file.
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancelToken);
        log($"GET {url} from byte {have}: {(int)response.StatusCode}");
        // A failed status throws here, before the partial file is touched.
        response.EnsureSuccessStatusCode();
        // A server that ignores the range answers 200 with the whole file: start over.
        if (response.StatusCode != HttpStatusCode.PartialContent) have = 0;
        // On a 206 the length counts only the remaining bytes. Example: 4,000,000 kept plus
        // 6,000,000 sent gives 10,000,000.
        var total = have + (response.Content.Headers.ContentLength ?? 0);
        // Append keeps the resumed bytes; Create truncates a stale partial when the server sent
        // the whole file.
        await using (var output = new FileStream(partial, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
        await using (var input = await response.Content.ReadAsStreamAsync(cancelToken))
        {
            var buffer = new byte[81920];
            int read, last = -1;
            while ((read = await input.ReadAsync(buffer, cancelToken)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancelToken);
                have += read;
                var percent = total > 0 ? (int)(have * 100 / total) : 0;
                // `last` starts at -1, so the first percent, even 0, is reported; after that only
                // changes are, at most 101 calls.
                if (percent != last) progress?.Invoke(last = percent);
            }
        }
        log($"downloaded {name}: {have} bytes");
        if (ExpectedSha256.TryGetValue(name, out var expected))
        {
            string actual;
            // The hash covers the whole file, including bytes kept from earlier runs.
            using (var file = File.OpenRead(partial)) actual = Convert.ToHexString(await SHA256.HashDataAsync(file, cancelToken));
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                // A mismatching file is deleted so the next attempt starts from byte 0 instead of
                // resuming bad data.
                File.Delete(partial);
                log($"sha256 mismatch for {name}");
                throw new UpdateVerificationException("更新文件校验失败，已丢弃。");
            }
        }
        // Moved only after the check, replacing any file already at the target.
        File.Move(partial, targetFile, overwrite: true);
    }

    public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers = null, double timeout = 30)
    {
        using var http = Client(headers, timeout);
        using var response = await http.GetAsync(url);
        // The body is read only on success, so the log line still records a failing status before
        // the throw below.
        var bytes = response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : [];
        log($"GET {url}: {(int)response.StatusCode}, {bytes.Length} bytes");
        response.EnsureSuccessStatusCode();
        return bytes;
    }

    public async Task<string> DownloadString(string url, IDictionary<string, string>? headers = null, double timeout = 30)
        => System.Text.Encoding.UTF8.GetString(await DownloadBytes(url, headers, timeout));

    /// <summary>Deletes the partial packages; the kept base package folder stays.</summary>
    public void ClearCache()
    {
        try
        {
            if (Directory.Exists(CacheDir))
                foreach (var file in Directory.EnumerateFiles(CacheDir)) File.Delete(file);
        }
        catch (Exception ex) { log("clear cache failed: " + ex.GetType().Name); }
    }

    /// <summary>The timeout is in minutes, as Velopack passes it.</summary>
    private HttpClient Client(IDictionary<string, string>? headers, double timeout)
    {
        // With disposeHandler false, disposing this per-call client leaves the shared handler
        // usable for the next one.
        var http = handler is null ? new HttpClient() : new HttpClient(handler, false);
        // Example: Velopack's default of 30 gives a 30-minute timeout.
        http.Timeout = TimeSpan.FromMinutes(timeout);
        http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        foreach (var (key, value) in headers ?? new Dictionary<string, string>())
            http.DefaultRequestHeaders.TryAddWithoutValidation(key, value);
        return http;
    }
}
