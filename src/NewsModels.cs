/*
 * Downloads a JSON news feed, checks it, and keeps the raw bytes as a cache file that is used when
 * the network fails. LoadAsync fetches at most MaxBytes with a ten-second limit and passes the
 * bytes to Parse. Parse rejects the whole feed if any entry breaks a limit or fails the link
 * checks in SafeWebLink, SafeImageLink or YouTubeId. Only bytes that parse are written to the
 * cache. When loading fails, the cached copy is parsed again, and if that also fails an empty
 * format-1 feed comes back with the error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Telredor.Patching;

public sealed record NewsEntry(string Id, string Title, string Date, string Category, string Body,
    string? Url = null, string? Image = null, List<string>? Images = null, string? Video = null);
public sealed record NewsFeed(int Format, List<NewsEntry> Entries);
public sealed record NewsResult(NewsFeed Feed, bool FromCache, string? Error);

public static class LauncherNews
{
    public const int MaxBytes = 256 * 1024;
    public const int MaxImages = 6;
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static bool SafeWebLink(string? url)
    {
        // True only for an absolute https URL with no user info and no control characters in the
        // raw string; null fails TryCreate, so the later url! is never reached with null.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps
            && uri.UserInfo.Length == 0 && !url!.Any(char.IsControl);
    }

    /// <summary>
    /// Also requires the default port and a host of telredor.example or one of its subdomains,
    /// compared without regard to case.
    /// </summary>
    public static bool SafeImageLink(string? url)
    {
        // The leading dot in the suffix keeps hosts such as "xtelredor.example" out, while
        // subdomains still pass.
        return SafeWebLink(url) && Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.IsDefaultPort
            && (uri.Host.Equals("telredor.example", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".telredor.example", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the 11-character video id, or null for anything that is not https on the default
    /// port from a listed YouTube host.
    /// </summary>
    public static string? YouTubeId(string? url)
    {
        if (!SafeWebLink(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || !uri.IsDefaultPort) return null;
        var host = uri.Host.ToLowerInvariant();
        var path = uri.AbsolutePath;
        // Paths that match no pattern keep this empty id and fail the length check at the end.
        string id = "";
        if (host == "youtu.be") id = path.Trim('/');
        else if (host is "youtube.com" or "www.youtube.com" or "m.youtube.com" or "www.youtube-nocookie.com")
        {
            // The last v= pair wins, so "?t=5&v=ABCDEFGHIJK" yields "ABCDEFGHIJK".
            if (path == "/watch")
                foreach (var pair in uri.Query.TrimStart('?').Split('&'))
                    if (pair.StartsWith("v=", StringComparison.Ordinal)) id = pair[2..];
            foreach (var prefix in new[] { "/embed/", "/shorts/", "/live/" })
                if (path.StartsWith(prefix, StringComparison.Ordinal)) id = path[prefix.Length..].Trim('/');
        }
        // Only ASCII letters, digits, '-' and '_' are accepted.
        return id.Length == 11 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_') ? id : null;
    }

    public static NewsFeed Parse(byte[] data)
    {
        // The size is checked before deserializing, so oversized input is never parsed.
        if (data.Length > MaxBytes) throw new InvalidDataException("News feed is too large.");
        // A JSON literal null deserializes to null and is treated as an empty feed.
        NewsFeed feed = JsonSerializer.Deserialize<NewsFeed>(data, Json) ?? throw new InvalidDataException("News feed is empty.");
        // Only format 1 with at most 30 entries is accepted.
        if (feed.Format != 1 || feed.Entries == null || feed.Entries.Count > 30) throw new InvalidDataException("Unsupported news feed.");
        HashSet<string> ids = new(StringComparer.Ordinal);
        // Ids must be unique and are compared case-sensitively. Optional links are checked only
        // when they are present, and a single bad entry rejects the whole feed.
        foreach (var entry in feed.Entries)
            if (entry == null || string.IsNullOrWhiteSpace(entry.Id) || entry.Id.Length > 100 || !ids.Add(entry.Id)
                || string.IsNullOrWhiteSpace(entry.Title) || entry.Title.Length > 160 || entry.Category == null || entry.Category.Length > 40
                || entry.Body == null || entry.Body.Length > 20000 || !DateOnly.TryParseExact(entry.Date, "yyyy-MM-dd", out _)
                || entry.Url != null && !SafeWebLink(entry.Url) || entry.Image != null && !SafeImageLink(entry.Image)
                || entry.Images != null && (entry.Images.Count > MaxImages || entry.Images.Any(i => !SafeImageLink(i)))
                || entry.Video != null && YouTubeId(entry.Video) == null) throw new InvalidDataException("Invalid news entry.");
        return feed;
    }

    public static async Task<NewsResult> LoadAsync(Uri uri, string cache, CancellationToken token = default, bool allowLoopbackHttp = false)
    {
        try
        {
            // Plain http is allowed only when the caller opts in and the host is loopback without
            // user info.
            if (!SafeWebLink(uri.AbsoluteUri) && !(allowLoopbackHttp && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback && uri.UserInfo.Length == 0))
                throw new InvalidDataException("News requires HTTPS.");
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            using HttpClientHandler handler = new() { AllowAutoRedirect = false };
            using HttpClient http = new(handler);
            using HttpRequestMessage request = new(HttpMethod.Get, uri) { Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true } } };
            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // Redirects are not followed, so a 3xx response throws here and falls back to the
            // cache.
            response.EnsureSuccessStatusCode();
            // A missing Content-Length compares as false, so this only catches a declared
            // oversize.
            if (response.Content.Headers.ContentLength > MaxBytes) throw new InvalidDataException("News feed is too large.");
            using Stream input = await response.Content.ReadAsStreamAsync(timeout.Token);
            using MemoryStream output = new();
            byte[] buffer = new byte[8192];
            for (int read; (read = await input.ReadAsync(buffer, timeout.Token)) > 0;)
            {
                // The running total enforces the cap even when the header is missing or wrong.
                if (output.Length + read > MaxBytes) throw new InvalidDataException("News feed is too large.");
                output.Write(buffer, 0, read);
            }
            byte[] data = output.ToArray();
            NewsFeed feed = Parse(data);
            // Failures while writing the cache are ignored, so a fresh feed is still returned.
            try { ReleaseFormat.AtomicWrite(cache, data); } catch (Exception cacheError) when (cacheError is IOException or UnauthorizedAccessException) { }
            return new NewsResult(feed, false, null);
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException
            or JsonException or OperationCanceledException or UnauthorizedAccessException)
        {
            // Cancellation by the caller propagates, while the internal ten-second timeout falls
            // through to the cache.
            token.ThrowIfCancellationRequested();
            try
            {
                ReleaseFormat.AssertNoLinks(cache);
                // The cached feed is returned with FromCache set and the original download error.
                if (File.Exists(cache) && new FileInfo(cache).Length <= MaxBytes)
                    return new NewsResult(Parse(await File.ReadAllBytesAsync(cache, token)), true, error.Message);
            }
            catch (Exception cacheError) when (cacheError is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { }
            return new NewsResult(new NewsFeed(1, new List<NewsEntry>()), false, error.Message);
        }
    }
}
