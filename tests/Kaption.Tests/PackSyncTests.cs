/*
 * Tests the dictionary-pack sync against a local server. Publish writes a game's listing, with
 * version, SHA-256 and byte size per file, and serves each file at its own path. SyncAsync then
 * downloads, keeps or relabels files and reports counts, status and version changes. Other tests
 * cover the installed-version comparison, runs without a session, and how server replies set the
 * status. The last test checks the per-file decision by itself.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Data;
using GI_Subtitles.Services.Network;
using GI_Subtitles.Services.Notices;
using GI_Subtitles.Services.Security;
using GI_Subtitles.Services.Translation;
using GI_Subtitles.Views.Shell;
using static GI_Subtitles.Services.Translation.PackSyncAction;

namespace Kaption.Tests;

/// <summary>The pack downloads, behind the licence: each run with the test's own session value.</summary>
[Collection("config")]
public class PackSyncTests
{
    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 text, the same form the listing publishes.
    /// </summary>
    private static string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>The server's list of a game's pl files (kp-sync unless named), and each file at its own path.</summary>
    private static void Publish(Loopback server, params (string Name, string Version, string Text)[] files) =>
        Publish(server, "kp-sync", files);

    /// <summary>
    /// Publishing again replaces the listing and the file bodies at the same paths.
    /// </summary>
    private static void Publish(Loopback server, string game, params (string Name, string Version, string Text)[] files)
    {
        // Size is the UTF-8 byte count, which differs from the character count for the Polish
        // letters.
        server.Bodies[$"/api/packs/{game}/pl"] = JsonSerializer.Serialize(files.ToDictionary(f => f.Name,
            f => new { version = f.Version, sha256 = Sha(f.Text), size = Encoding.UTF8.GetByteCount(f.Text) }));
        foreach (var f in files) server.Bodies[$"/api/packs/{game}/pl/" + f.Name] = f.Text;
    }

    [Fact]
    public async Task A_sync_brings_new_and_changed_files_and_leaves_unchanged_ones()
    {
        using var server = new Loopback();
        var en = ("text.en.json", "6.5", """{"1":"Hello"}""");
        Publish(server, en, ("text.pl.json", "6.5", """{"1":"Cześć"}"""));
        // On a first run nothing is installed, so both files are downloaded.
        Assert.Equal(2, (await DictionarySyncService.SyncAsync("session-1", "kp-sync", "pl")).Downloaded);

        server.Got.Clear();
        // English is unchanged, Polish has a new version and text, and a dialogue file is new.
        Publish(server, en, ("text.pl.json", "6.6", """{"1":"Hej"}"""), ("dialogue.json", "6.6", "{}"));
        var run = await DictionarySyncService.SyncAsync("session-1", "kp-sync", "pl");
        // The changed Polish file and the new dialogue file are downloaded, English is up to date,
        // and only the Polish version step is reported as a change.
        Assert.Equal((DictionarySyncStatus.Ok, 2, 1), (run.Status, run.Downloaded, run.UpToDate));
        Assert.Equal(new PackVersionChange("kp-sync", "pl", "6.5", "6.6"), run.VersionChanges.Single());
        Assert.DoesNotContain(server.Got, g => g.Path.EndsWith("/text.en.json"));
        Assert.All(server.Got, g => Assert.Equal("Bearer session-1", g.Auth));
        var pl = GameText.TextFile("kp-sync", "pl");
        Assert.Equal("""{"1":"Hej"}""", File.ReadAllText(pl));
        // The record kept beside the file stores the published hash of what was downloaded.
        Assert.Equal(Sha("""{"1":"Hej"}"""), PackRecord.Read(pl)!.DistSha256);

        // The same published file under a new version is kept and recorded, not fetched again.
        server.Got.Clear();
        // The dialogue file's content is unchanged but it is now listed under 6.7.
        Publish(server, en, ("text.pl.json", "6.6", """{"1":"Hej"}"""), ("dialogue.json", "6.7", "{}"));
        run = await DictionarySyncService.SyncAsync("session-1", "kp-sync", "pl");
        // That file is relabelled, the other two are up to date, and the only request is the
        // listing itself.
        Assert.Equal((1, 2, 0), (run.Relabelled, run.UpToDate, run.Downloaded));
        Assert.Single(server.Got);
    }

    [Fact]
    public async Task The_installed_version_is_the_syncs_record_read_against_the_listed_one()
    {
        using var server = new Loopback();
        // Each test uses its own game id, so its files sit apart in the shared data folder.
        Publish(server, "kp-dash", ("text.pl.json", "6.5", """{"1":"Cześć"}"""));
        await DictionarySyncService.SyncAsync("session-1", "kp-dash", "pl");
        var installed = DictionarySyncService.InstalledVersion(GameText.TextFile("kp-dash", "pl"));

        // The installed version is compared with the listed one: a newer listing gives
        // UpdateAvailable, the same one UpToDate.
        Assert.Equal(PackFreshness.UpdateAvailable, PackStatus.Compare(installed, "6.6"));
        Assert.Equal(PackFreshness.UpToDate, PackStatus.Compare(installed, "6.5"));
        // A pack put on disk by hand has no record.
        var byHand = GameText.TextFile("kp-hand", "pl");
        Directory.CreateDirectory(Path.GetDirectoryName(byHand)!);
        File.WriteAllText(byHand, "{}");
        // A file without a sync record has no installed version.
        Assert.Null(DictionarySyncService.InstalledVersion(byHand));
    }

    [Fact]
    public async Task Without_a_session_the_sync_reports_NotSignedIn_and_downloads_nothing()
    {
        using var server = new Loopback();
        // App.LicenseService is this holder; App itself is a WPF type that doesn't load on Linux.
        var run = await DictionarySyncService.SyncAsync(new LicenseService().CurrentActivation?.DeviceSessionJwt, "kp-nosession", "pl");

        // NotSignedIn comes with the notice's fallback text as its only message, no request
        // reaches the server, and no game folder is made.
        Assert.Equal(DictionarySyncStatus.NotSignedIn, run.Status);
        Assert.Equal(DictionarySyncNotice.For(DictionarySyncStatus.NotSignedIn)!.Value.Fallback, run.Messages.Single());
        Assert.Empty(server.Got);
        Assert.False(Directory.Exists(GameDataPaths.GameDir("kp-nosession")));
    }

    [Fact]
    public async Task What_the_server_answers_settles_the_run()
    {
        using var server = new Loopback { Body = "{}" };
        // An empty listing ends the run as NothingListed and marks the pack as coming.
        Assert.Equal(DictionarySyncStatus.NothingListed, (await DictionarySyncService.SyncAsync("s", "endfield", "pl")).Status);
        Assert.True(PackAvailability.IsComing("endfield", "pl"));
        server.Status = 401;
        // A 401 from the listing maps to NotSignedIn.
        Assert.Equal(DictionarySyncStatus.NotSignedIn, (await DictionarySyncService.SyncAsync("s", "endfield", "pl")).Status);
        // ApiUrl points at a port with no listener, so the connection fails and the run is
        // Offline.
        Config.Set("ApiUrl", "http://127.0.0.1:" + Loopback.FreePort());
        Assert.Equal(DictionarySyncStatus.Offline, (await DictionarySyncService.SyncAsync("s", "endfield", "pl")).Status);
    }

    [Fact]
    public void The_decision_fetches_only_what_the_installed_file_is_not()
    {
        // Published 6.6 with hash aa, size 10 and no content hash; the installed entry has the
        // same version with its hash in upper case.
        var meta = new FileMetadata("6.6", "aa", 10, null);
        var installed = new DictionarySyncService.ManifestEntry("6.6", "AA");
        var older = installed with { Version = "6.5" };
        // Act wraps Decide; local is the installed file's own hash, handed over as a lazy
        // callback.
        PackSyncAction Act(DictionarySyncService.ManifestEntry? e, FileMetadata m, PackRecord? r = null, string? local = null, bool exists = true)
            => PackSyncDecision.Decide(e, exists, m, r, () => local).Action;

        // No manifest entry, or an entry whose file is missing, means Download.
        Assert.Equal(Download, Act(null, meta));
        Assert.Equal(Download, Act(installed, meta, exists: false));
        // Same version and same hash, compared without regard to case, mean UpToDate.
        Assert.Equal(UpToDate, Act(installed, meta));
        // A legacy entry without a hash is never up to date.
        Assert.Equal(Download, Act(installed with { FileSha256 = "" }, meta));
        // Under a new version the installed file is kept only when hash and size are the published ones.
        Assert.Equal(Relabel, Act(older, meta, new PackRecord { DistSha256 = "aa", DistSize = 10 }));
        // A size one byte off the published 10 forces Download despite the matching hash.
        Assert.Equal(Download, Act(older, meta, new PackRecord { DistSha256 = "aa", DistSize = 11 }));
        // A published content hash alone decides, against the recorded pack hash or else the file's own.
        var content = meta with { ContentSha256 = "cc" };
        // The content hash cc matches the file's own CC when there is no record, so the file is
        // relabelled.
        Assert.Equal(Relabel, Act(older, content, local: "CC"));
        // The record's pack hash bb disagrees with cc and takes precedence over the matching local
        // hash and dist values, so the file is downloaded.
        Assert.Equal(Download, Act(older, content, new PackRecord { PackSha256 = "bb", DistSha256 = "aa", DistSize = 10 }, local: "cc"));
    }
}
