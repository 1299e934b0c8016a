/*
 * Reads and caches the two inputs of the farm card, the domain schedule and the player's showcase,
 * as files in the game's data folder. ScheduleAsync and ShowcaseAsync both check their cached copy
 * first. They go to the network only when that copy predates the current server day, write a
 * readable answer back through WriteAtomic, and fall back to the cached copy when the fetch fails.
 * Both hold the same one-slot semaphore for the whole read, so two reads never overlap.
 * _unknownUid is shared state set by ShowcaseAsync and cleared by ForgetPlayer.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static GI_Subtitles.Common.Logger;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Data;

namespace GI_Subtitles.Services.Today;

/// Disk and network for the farm card, in one place. Every read is
/// best-effort: a failure is logged and the last copy, or nothing, is used.
public static class FarmTodayData
{
    public static string Dir => GameDataPaths.GameDir(FarmCardSettings.GameId);
    public static string ScheduleFile => Path.Combine(Dir, "today.json");
    public static string ShowcaseFile => Path.Combine(Dir, "showcase.json");

    private static string ScheduleUrl => Network.AppSite.Url("/data/today/genshin.json");
    /// <summary>
    /// A config value that is null falls back to the default base, and a trailing slash is trimmed
    /// so the path appended later does not double it.
    /// </summary>
    private static string ApiBase
        => (Config.Get<string>("ApiUrl", "https://api.subtitles.example") ?? "https://api.subtitles.example").TrimEnd('/');

    /// <summary>
    /// One client serves every request. The five-minute pooled connection lifetime makes long-lived
    /// connections get replaced and re-resolved.
    /// </summary>
    internal static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// One permit: the schedule and showcase reads run one at a time, including their network
    /// waits.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// The shared HttpClient, with the app's version in its User-Agent.
    private static HttpClient CreateClient()
    {
        HttpClient client = new(new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        });
        // Without an informational version attribute on the assembly, the version reads "dev".
        string version = typeof(FarmTodayData).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "dev";
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Kaption/{version}");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    /// The domain schedule: the cached copy when it was written since the
    /// server day started, fetched otherwise; on failure the cached copy.
    public static async Task<TodaySchedule?> ScheduleAsync(ServerDay day)
    {
        // The wait cannot be cancelled. A caller may queue behind a fetch for up to its full
        // timeout.
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            TodaySchedule? cached = ReadSchedule(out DateTime cachedAtUtc);
            // Freshness is judged by the file's write time. If the server day started at 04:00
            // UTC, a copy written at 03:59 is fetched again.
            if (cached != null && cachedAtUtc >= day.Start.UtcDateTime)
            {
                return cached;
            }
            try
            {
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(10));
                // The 10-second limit comes from the token; running out throws and is caught below
                // like any other failure.
                string json = await Http.GetStringAsync(ScheduleUrl, cts.Token).ConfigureAwait(false);
                // Only an answer that parses is written, so a broken response never replaces a
                // good cached copy.
                TodaySchedule? fresh = TodaySchedule.Parse(json);
                if (fresh != null)
                {
                    // The raw text is stored as received. A failed write is logged inside
                    // WriteAtomic and the fresh schedule is still returned.
                    WriteAtomic(ScheduleFile, json);
                    return fresh;
                }
                Log.Warn("Farm card: the domain schedule from subtitles.example is not readable; keeping the last copy.");
            }
            catch (Exception e)
            {
                Log.Info($"Farm card: domain schedule not fetched ({e.GetType().Name}: {e.Message}).");
            }
            // This may be null when there was neither a cache nor a usable answer.
            return cached;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// The player's showcase. A UID the API reports as unknown is remembered
    /// for the server day and not asked again; any other failure falls back
    /// to the cached roster.
    /// </summary>
    public static async Task<ShowcaseRead> ShowcaseAsync(string? uid, ServerDay day, FarmServer server)
    {
        // Without a UID nothing is read and the gate is not taken.
        if (uid == null) return ShowcaseRead.None;
        // The cached roster and the unknown-UID memo count only for this same key.
        string key = day.Key(server);
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The memo is checked before the cache, so a UID already reported unknown today costs
            // no file or network access.
            if (_unknownUid is { } seen && seen.Uid == uid && seen.Day == key)
            {
                return ShowcaseRead.Unknown;
            }
            ShowcaseRoster? cached = ShowcaseRoster.FromCache(ReadText(ShowcaseFile), uid);
            // A roster cached under another key is not returned here, but it is kept as the
            // fallback if the fetch fails.
            if (cached != null && cached.Day == key)
            {
                return new ShowcaseRead(cached, UnknownUid: false);
            }
            try
            {
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));
                using HttpResponseMessage resp = await Http.GetAsync($"{ApiBase}/api/cards/genshin/{uid}", cts.Token).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    string json = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                    if (ShowcaseRoster.FromApi(json, uid, key, DateTimeOffset.UtcNow) is { } fresh)
                    {
                        WriteAtomic(ShowcaseFile, fresh.ToCacheJson());
                        Log.Info($"Farm card: showcase read ({fresh.Characters.Count} characters).");
                        return new ShowcaseRead(fresh, UnknownUid: false);
                    }
                    Log.Warn("Farm card: the showcase answer is not readable.");
                }
                else
                {
                    // The error body is read because ShowcaseRoster.IsUnknownUidAnswer decides
                    // from both the status code and the body.
                    string body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                    if (ShowcaseRoster.IsUnknownUidAnswer((int)resp.StatusCode, body))
                    {
                        // The memo holds one UID and key. Another UID, or the next server day, no
                        // longer matches, so the API is asked again.
                        _unknownUid = (uid, key);
                        Log.Info("Farm card: the saved UID has no player (HTTP 404); not asked again this server day.");
                        return ShowcaseRead.Unknown;
                    }
                    Log.Info($"Farm card: showcase not read (HTTP {(int)resp.StatusCode}).");
                }
            }
            catch (Exception e)
            {
                Log.Info($"Farm card: showcase not read ({e.GetType().Name}: {e.Message}).");
            }
            // The fallback may be null or a roster from an earlier server day.
            return new ShowcaseRead(cached, UnknownUid: false);
        }
        finally { Gate.Release(); }
    }

    /// Forgets the saved UID together with the cached showcase and the
    /// remembered unknown UID.
    public static void ForgetPlayer()
    {
        FarmCardSettings.ForgetUid();
        // Clearing the memo means a re-entered UID is asked about again at once.
        _unknownUid = null;
        try
        {
            if (File.Exists(ShowcaseFile))
            {
                File.Delete(ShowcaseFile);
            }
        }
        catch (Exception e)
        {
            Log.Warn("Farm card: cached showcase not deleted: " + e.Message);
        }
        Log.Info("Farm card: UID and cached showcase forgotten.");
    }

    private static TodaySchedule? ReadSchedule(out DateTime writtenUtc)
    {
        writtenUtc = DateTime.MinValue;
        try
        {
            if (!File.Exists(ScheduleFile)) return null;
            // The write time is taken before the content, and it stays DateTime.MinValue when the
            // file is missing or an error occurs first.
            writtenUtc = File.GetLastWriteTimeUtc(ScheduleFile);
            return TodaySchedule.Parse(ReadText(ScheduleFile));
        }
        catch (Exception e)
        {
            Log.Warn("Farm card: cached schedule not read: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// 8 MiB cap on a cache file that will be read.
    /// </summary>
    private const long MaxCacheRead = 8L * 1024 * 1024;

    internal static string? ReadText(string path)
    {
        try
        {
            FileInfo fi = new(path);
            // A missing or oversized file is treated as no cache, just like an IO or permission
            // error.
            return fi.Exists && fi.Length <= MaxCacheRead ? File.ReadAllText(path) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    internal static void WriteAtomic(string path, string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing beside the target and then moving it over means a reader sees either the old
            // or the new whole file, never a half-written one.
            string partPath = path + ".part";
            File.WriteAllText(partPath, text);
            File.Move(partPath, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission errors are swallowed here; any other exception reaches the
            // caller.
            Log.Warn($"Farm card: {Path.GetFileName(path)} not saved: {e.Message}");
        }
    }

    private static (string Uid, string Day)? _unknownUid;
}
