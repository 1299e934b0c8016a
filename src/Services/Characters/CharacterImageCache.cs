using GI_Subtitles.Common;
using GI_Subtitles.Services.Data;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace GI_Subtitles.Services.Characters;

/// Copies remote icon and splash art into the game's on-disk cache.
public sealed class CharacterImageCache
{
    /// Icons and ability art stay far below this; anything bigger is rejected rather than cached.
    public const int MaxBytes = 2 * 1024 * 1024;

    // Poster-sized promotional splashes can be several megabytes each.
    public const int LargeMaxBytes = 4 * 1024 * 1024;
    private const int MaxParallel = 4;

    /// Image bytes must carry one of these magic prefixes; `Content-Type` alone is server-declared.
    internal static bool LooksLikeImage(byte[] b)
    {
        // Twelve bytes is the shortest input every check below can read; the WebP test looks at
        // index 11.
        if (b == null || b.Length < 12) return false;
        // Only the first four bytes of the PNG signature are compared, so any file starting with
        // them passes.
        bool png = b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47;
        bool jpg = b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF;
        bool gif = b[0] == (byte)'G' && b[1] == (byte)'I' && b[2] == (byte)'F' && b[3] == (byte)'8';
        // RIFF....WEBP
        bool webp = b[0] == (byte)'R' && b[1] == (byte)'I' && b[2] == (byte)'F' && b[3] == (byte)'F'
            && b[8] == (byte)'W' && b[9] == (byte)'E' && b[10] == (byte)'B' && b[11] == (byte)'P';
        return png || jpg || gif || webp;
    }
    private readonly string _dir;
    private readonly HttpClient _http;
    /// <summary>
    /// At most MaxParallel downloads hold a slot at once; the rest wait in WaitAsync before any
    /// request is sent.
    /// </summary>
    private readonly SemaphoreSlim _parallel = new(MaxParallel, MaxParallel);
    /// <summary>
    /// Keyed by URL, not by path, so two spellings of one address that hash differently are fetched
    /// separately.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<string>>> _inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Time of the last failure per URL. Lookups within RetryAfter of it answer null without
    /// touching the network.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _failedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Hosts that have already logged one miss. An entry is never removed, so each host logs at
    /// most once for the life of the cache.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _quietHosts =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(10);
    private static readonly HttpClient SharedHttp = CreateHttp();
    /// <summary>
    /// Case-insensitive, so "GI" and "gi" share one cache instance and one directory.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CharacterImageCache> PerGame =
        new(StringComparer.OrdinalIgnoreCase);

    public CharacterImageCache(string directory, HttpClient http)
    {
        _dir = directory ?? throw new ArgumentNullException(nameof(directory));
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    /// One cache per game, in the game's `icons` directory.
    public static CharacterImageCache ForGame(string game)
        => PerGame.GetOrAdd(game ?? "", g => new CharacterImageCache(
            Path.Combine(GameDataPaths.GameDir(g), "icons"), SharedHttp));

    /// Local path for `url` if already downloaded; nothing touches the network.
    public string CachedPathOrNull(string url)
    {
        // A null path means the URL is refused (not https, relative, or containing dot segments),
        // so it can never be cached.
        string? p = PathFor(url);
        return p != null && File.Exists(p) ? p : null;
    }

    /// Value is null on failure.
    public Task<string?> GetAsync(string url)
        => GetAsync(url, MaxBytes);

    /// `maxBytes` lets one cache serve the small icons and poster-sized splashes without the
    /// splash cap applying to anything else.
    public Task<string?> GetAsync(string url, int maxBytes)
    {
        // PathFor runs first so a refused URL never reaches the failure map or the network.
        string? path = PathFor(url);
        if (path == null) return Task.FromResult<string?>(null);
        if (File.Exists(path)) return Task.FromResult<string?>(path);
        // Cooldown example: a miss at 12:00 makes every call until 12:10 return null at once; the
        // first call after that downloads again.
        if (_failedAt.TryGetValue(url, out DateTime t) && DateTime.UtcNow - t < RetryAfter)
            return Task.FromResult<string?>(null);

        // Requests for the same URL made nearly together share one transfer.
        return _inFlight.GetOrAdd(url,
                u => new Lazy<Task<string?>>(() => DownloadAsync(u, path, maxBytes))).Value;
    }

    private async Task<string?> DownloadAsync(string url, string path, int maxBytes)
    {
        // Write to a unique name and rename, so a failed transfer can't leave a truncated file
        // that the next lookup would take for a good hit.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".part";
        // The timeout source is created after the slot is granted, so time spent queued does not
        // count toward the 15 seconds.
        await _parallel.WaitAsync().ConfigureAwait(false);
        try
        {
            // This one token bounds both the header wait and the whole body read.
            using var cts = new CancellationTokenSource(Timeout);
            using HttpResponseMessage resp = await _http.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            // Content can be null on some responses; a missing type then fails the image/ check
            // below.
            string? contentType = resp.Content?.Headers.ContentType?.MediaType;
            if (!resp.IsSuccessStatusCode
                || !(contentType ?? "").StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                return Fail(url, $"HTTP {(int)resp.StatusCode} {contentType}");
            // A server that sends a length we're not willing to buffer is refused without reading
            // any of it — an attacker-controlled URL must not be able to make us hold 200 MB.
            if (resp.Content.Headers.ContentLength is long len && len > maxBytes)
                return Fail(url, "too large");

            // Enforced while streaming, so a lying or missing Content-Length gets the same answer.
            byte[]? data = await ReadCappedAsync(resp, maxBytes, cts.Token)
                .ConfigureAwait(false);
            // ReadCappedAsync returns null only when the body passed the cap.
            if (data == null) return Fail(url, "too large");
            // A misrouted request can answer 200 with a full HTML page; trust the bytes, not the
            // Content-Type header alone.
            if (!LooksLikeImage(data)) return Fail(url, "not an image");

            // The directory is created only after a good download, so failed fetches never leave
            // an empty icons folder behind.
            Directory.CreateDirectory(_dir);
            File.WriteAllBytes(tmp, data);
            // Overwrite tolerates another instance having written the same path in the meantime;
            // the content is keyed on the same URL.
            File.Move(tmp, path, overwrite: true);
            return path;
        }
        catch (Exception ex)
        {
            // Every failure, including the timeout's cancellation, goes through Fail, so it also
            // starts the retry cooldown.
            return Fail(url, $"{ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Release, cleanup and in-flight removal run on every path. Removing the entry last
            // lets the next request start fresh once this one is settled.
            _parallel.Release();
            // After a successful Move the temp name no longer exists, so this only removes
            // leftovers from failures.
            TryDelete(tmp);
            _inFlight.TryRemove(url, out _);
        }
    }

    /// Aborts the transfer the moment it outgrows `maxBytes`, rather than downloading the whole
    /// body and checking afterwards.
    private static async Task<byte[]?> ReadCappedAsync(
        HttpResponseMessage resp, int maxBytes, CancellationToken ct)
    {
        using Stream stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        byte[] buffer = new byte[81920];
        int n;
        while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, ct)
                .ConfigureAwait(false)) > 0)
        {
            // A body of exactly maxBytes is accepted; one byte more returns null. Example with a 2
            // MiB cap: 2,097,152 bytes pass and 2,097,153 do not.
            if (ms.Length + n > maxBytes) return null;
            ms.Write(buffer, 0, n);
        }
        return ms.ToArray();
    }

    // File name keyed on a hash of the URL; the extension is taken from the URL when it is a
    // known image type and `.img` otherwise.
    private string? PathFor(string url)
    {
        // Raw dot segments are refused before parsing, because Uri would collapse them and map the
        // URL onto a different path.
        if (string.IsNullOrWhiteSpace(url) || url.Contains("/../") || url.Contains("/./"))
            return null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u)
            || u.Scheme != Uri.UriSchemeHttps)
            return null;

        // The extension is lowercased, so "/a/B.PNG" maps to ".png"; "/a/b.svg" or no extension
        // maps to ".img".
        string ext = Path.GetExtension(u.AbsolutePath).ToLowerInvariant();
        if (ext is not (".png" or ".webp" or ".jpg" or ".jpeg" or ".gif")) ext = ".img";

        using SHA256 sha = SHA256.Create();
        byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(url));
        // The first 16 bytes of the SHA-256 give 32 hex characters. The name depends only on the
        // full URL text, so query strings produce distinct files.
        string name = Convert.ToHexString(h, 0, 16).ToLowerInvariant() + ext;
        return Path.Combine(_dir, name);
    }

    private string? Fail(string url, string why)
    {
        // The cooldown is recorded before logging, so it applies whether or not debug logging is
        // on.
        _failedAt[url] = DateTime.UtcNow;
        // A page lists dozens of icon and splash URLs; per-URL lines would bury the one line that
        // says what is wrong. The first failure per host still shows the cause; the rest stay out
        // of the log.
        string host = Uri.TryCreate(url, UriKind.Absolute, out Uri? u) ? u.Host : "";
        // TryAdd runs before the debug check, so a host gets marked quiet even while debug logging
        // is off, and its first miss is then never logged.
        if (_quietHosts.TryAdd(host, 0) && Logger.IsDebugEnabled)
            Logger.Log.Debug($"Image not cached ({why}): {url}; further misses from {host} are not logged.");
        return null;
    }

    private static void TryDelete(string path)
    {
        // Cleanup must not throw out of a finally block; a locked or already removed file is left
        // as is.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static HttpClient CreateHttp()
    {
        // PooledConnectionLifetime makes DNS changes eventually take effect on a long-lived client.
        var http = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        });
        // The version comes from the assembly and may be null, in which case the agent reads
        // "Kaption/".
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Kaption/" + typeof(CharacterImageCache).Assembly.GetName().Version);
        return http;
    }
}
