using System.IO;
using System.Net.Http;
using System.Text;
using GI_Subtitles.Common;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Data;

namespace GI_Subtitles.Services.Today;

public static class TodayWeekData
{
    public static readonly TimeSpan FreshFor = TimeSpan.FromHours(6);

    public static string File => Path.Combine(GameDataPaths.Root, "today-week.json");

    private static string Url => Network.AppSite.Url("/data/today/week.json");

    /// <summary>
    /// Serialises callers so only one fetch and one file write run at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>How long to wait after a failed fetch before asking the network again.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(15);

    /// <summary>The failure memory and the newest parsed copy.</summary>
    private static DateTime _noTryBeforeUtc = DateTime.MinValue;
    private static (TodayWeek Data, DateTime Fetched)? _lastRead;

    public static async Task<TodayWeek?> GetAsync(DateTime nowUtc)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The disk copy is re-read each call, so a file replaced by another process is picked
            // up.
            var cached = TodayWeek.Parse(FarmTodayData.ReadText(File));
            if (cached is not null && IsFresh(WrittenUtc(), nowUtc))
                return cached;

            // The parsed copy is still good while inside FreshFor of when it was fetched, whatever the
            // file's write time says.
            if (_lastRead is { } last && IsFresh(last.Fetched, nowUtc))
                return last.Data;

            // Inside the retry wait, the newest copy is served even though it is stale; null only
            // when nothing has ever been read.
            if (!MayTry(nowUtc, _noTryBeforeUtc))
                return cached ?? _lastRead?.Data;

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                // Headers-only completion lets the body be read under the size cap instead of
                // buffered whole; the 10-second token covers headers and body.
                using var resp = await FarmTodayData.Http
                    .GetAsync(Url, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                    .ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                await using var body = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                var text = await ReadBoundedAsync(body, TodayWeek.MaxBytes, cts.Token).ConfigureAwait(false);
                var fresh = text is null ? null : TodayWeek.Parse(text);
                if (fresh is not null)
                {
                    // Only a file that parsed is written, so a bad download never replaces a good
                    // cached copy.
                    FarmTodayData.WriteAtomic(File, text!);
                    _lastRead = (fresh, nowUtc);
                    return fresh;
                }

                Logger.Log.Warn(text is null
                    ? "Today card: the week file from belvarex.one is far too large; keeping the last copy."
                    : "Today card: the week file from belvarex.one is not readable; keeping the last copy.");
            }
            catch (Exception ex)
            {
                Logger.Log.Info($"Today card: week file not fetched ({ex.GetType().Name}: {ex.Message}).");
            }

            // Reached on any failure, including a non-success status or an oversized body, so the
            // network is asked again at most every 15 minutes.
            _noTryBeforeUtc = nowUtc + RetryAfter;
            return cached ?? _lastRead?.Data;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Whether a network attempt is allowed at <paramref name="nowUtc"/>: once the wait has passed, or
    /// when the wait lies further ahead than <see cref="RetryAfter"/> (the clock was moved back).
    /// </summary>
    public static bool MayTry(DateTime nowUtc, DateTime noTryBeforeUtc) =>
        nowUtc >= noTryBeforeUtc || noTryBeforeUtc - nowUtc > RetryAfter;

    /// <summary>
    /// Reads at most <paramref name="maxBytes"/>, returning <c>null</c> as soon as the body would pass
    /// that.
    /// </summary>
    public static async Task<string?> ReadBoundedAsync(Stream body, int maxBytes, CancellationToken ct)
    {
        using var kept = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int n;
        while ((n = await body.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            // Rejects before writing, so at most maxBytes are ever held; a body of exactly
            // maxBytes is accepted.
            if (kept.Length + n > maxBytes)
                return null;
            kept.Write(buffer, 0, n);
        }
        // GetBuffer avoids a copy; its length can exceed the content, hence the explicit count.
        return Encoding.UTF8.GetString(kept.GetBuffer(), 0, (int)kept.Length);
    }

    /// <summary>
    /// Allows the stamp up to 5 minutes in the future for clock skew; a stamp further ahead is
    /// treated as stale. Example: written 10:00, now 15:59 is fresh, 16:00 is not.
    /// </summary>
    public static bool IsFresh(DateTime? writtenUtc, DateTime nowUtc) =>
        writtenUtc is { } w && w <= nowUtc + TodayCardBuilder.ClockSkew && nowUtc - w < FreshFor;

    /// <summary>Null when the file is missing or cannot be statted.</summary>
    private static DateTime? WrittenUtc()
    {
        try
        {
            // Exists then stat can race a delete; the catch turns that into null.
            return System.IO.File.Exists(File) ? System.IO.File.GetLastWriteTimeUtc(File) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
