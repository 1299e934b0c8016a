using System.IO;
using System.Net;
using System.Text.Json;
using GI_Subtitles.Common;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Data;
using GI_Subtitles.Services.Network;
using GI_Subtitles.Services.Notices;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Services.Translation;

/// <summary>
/// Brings a game's translation pack for one language into its folder: the server lists the files it
/// publishes, <see cref="PackSyncDecision"/> decides each against what was installed, and only new and
/// changed files are fetched. It stays behind the licence: without the device session nothing is asked.
/// </summary>
public static class DictionarySyncService
{
    /// <summary>The game folder's record of what each installed file was published as, by file name.</summary>
    public const string ManifestFile = "packs.json";

    /// <summary>What one file was installed as: the version and the published file's hash.</summary>
    public sealed record ManifestEntry(string Version, string? FileSha256);

    /// <summary>
    /// One run for a game and language with the device session. The outcome is the result's status,
    /// told through <see cref="DictionarySyncNotice"/>; only the caller's cancellation is thrown.
    /// </summary>
    public static async Task<DictionarySyncResult> SyncAsync(string? sessionJwt, string game, string lang,
        CancellationToken ct = default)
    {
        var result = new DictionarySyncResult();
        if (string.IsNullOrWhiteSpace(game) || string.IsNullOrWhiteSpace(lang))
            return Finish(result, DictionarySyncStatus.NotConfigured, game, lang);
        if (string.IsNullOrEmpty(sessionJwt))
            return Finish(result, DictionarySyncStatus.NotSignedIn, game, lang);

        var wire = TranslationLayerRegistry.WireGameOf(game);
        lang = TranslationLayerRegistry.LangOf(lang);
        var api = new BelvarexApiClient();
        Dictionary<string, FileMetadata> listed;
        try
        {
            listed = await api.ListPackFilesAsync(sessionJwt, wire, lang, ct).ConfigureAwait(false);
        }
        catch (ApiValidationException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // Not offered is an answer: nothing is published for this game and language yet.
            listed = new();
        }
        catch (ApiException ex)
        {
            Log.Warn($"Pack sync {wire}/{lang}: the file list was not read ({ex.Message}).");
            return Finish(result, ex switch
            {
                UnauthorizedException => DictionarySyncStatus.NotSignedIn,
                ApiUnavailableException => DictionarySyncStatus.Offline,
                _ => DictionarySyncStatus.Failed,
            }, game, lang);
        }
        PackAvailability.Record(wire, lang, listed.Count);
        if (listed.Count == 0)
            return Finish(result, DictionarySyncStatus.NothingListed, game, lang);

        var dir = GameDataPaths.GameDir(game);
        var manifestPath = Path.Combine(dir, ManifestFile);
        var manifest = ReadManifest(manifestPath);
        foreach (var (name, meta) in listed)
        {
            // A listed name that is no plain file name, or a file not yet published, has nothing to fetch.
            if (string.IsNullOrEmpty(meta.Sha256) || Path.GetFileName(name) != name)
            {
                result.Skipped++;
                continue;
            }
            var path = Path.Combine(dir, name);
            manifest.TryGetValue(name, out var existing);
            var (action, reason) = PackSyncDecision.Decide(existing, File.Exists(path), meta, PackRecord.Read(path),
                () => File.Exists(path) ? PackRecord.Sha256OfFile(path) : null);
            Log.Info($"Pack sync {wire}/{lang}: {name} {action} ({reason}).");
            if (action == PackSyncAction.UpToDate)
            {
                result.UpToDate++;
                continue;
            }
            try
            {
                if (action == PackSyncAction.Download)
                    AtomicFile.WriteAllBytes(path,
                        await api.DownloadPackFileAsync(sessionJwt, wire, lang, name, ct).ConfigureAwait(false));
                PackRecord.Write(path, PackRecord.Sha256OfFile(path), meta.Sha256, meta.Size);
                manifest[name] = new ManifestEntry(meta.Version, meta.Sha256);
                // Saved per file, so a run cut short does not fetch again what is already in place.
                AtomicFile.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, JsonDefaults.Indented));
            }
            catch (Exception ex) when (ex is ApiException or IOException or UnauthorizedAccessException)
            {
                result.Failed++;
                result.Messages.Add($"{name}: {ex.Message}");
                Log.Warn($"Pack sync {wire}/{lang}: {name} not installed ({ex.Message}).");
                continue;
            }
            if (action == PackSyncAction.Download) result.Downloaded++;
            else result.Relabelled++;
            if (existing is not null && existing.Version != meta.Version
                && new PackVersionChange(wire, lang, existing.Version, meta.Version) is var change
                && !result.VersionChanges.Contains(change))
                result.VersionChanges.Add(change);
        }
        return Finish(result, result.Failed > 0 ? DictionarySyncStatus.Failed : DictionarySyncStatus.Ok, game, lang);
    }

    /// <summary>The version the sync installed a pack file as, from the record beside it; null for a file it never installed.</summary>
    public static string? InstalledVersion(string path) =>
        ReadManifest(Path.Combine(Path.GetDirectoryName(path)!, ManifestFile)).GetValueOrDefault(Path.GetFileName(path))?.Version;

    /// <summary>A missing or unreadable record reads as empty: every listed file then counts as new.</summary>
    private static Dictionary<string, ManifestEntry> ReadManifest(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, ManifestEntry>>(File.ReadAllBytes(path), JsonDefaults.Options)
                       ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warn($"Pack sync: {path} not read ({ex.Message}); every listed file counts as new.");
        }
        return new();
    }

    private static DictionarySyncResult Finish(DictionarySyncResult result, DictionarySyncStatus status, string game, string lang)
    {
        result.Status = status;
        result.SettleAfterDownloads();
        if (DictionarySyncNotice.For(result.Status) is { } notice)
            result.Messages.Add(notice.Fallback);
        Log.Info($"Pack sync {game}/{lang}: {result.Status}; {result.Downloaded} downloaded, {result.UpToDate} up to date, "
                 + $"{result.Relabelled} relabelled, {result.Skipped} skipped, {result.Failed} failed.");
        return result;
    }
}
