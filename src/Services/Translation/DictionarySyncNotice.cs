using System.Collections.Generic;

namespace GI_Subtitles.Services.Translation;

/// <summary>
/// The one place that turns a dictionary-sync outcome into something a player can act on,
/// so every surface shows the same wording for the same outcome.
/// </summary>
public static class DictionarySyncNotice
{
    /// <summary>
    /// The one banner for the translation downloads panel: the manual download's line when
    /// there is one, otherwise the automatic sync's.
    /// </summary>
    public static (string Key, string Fallback)? ForBanner(
        DictionarySyncStatus? download, DictionarySyncStatus scan) =>
        (download is { } done ? For(done) : null) ?? For(scan);

    /// <summary>
    /// The fallback strings are the last resort: the UI substitutes its own GetString(Key)
    /// first.
    /// </summary>
    public static (string Key, string Fallback)? For(DictionarySyncStatus status) => status switch
    {
        DictionarySyncStatus.NotConfigured => ("Sync_Status_NotConfigured",
            "Pick a game and a language first, then try again."),
        DictionarySyncStatus.NotSignedIn => ("Sync_Status_NotSignedIn",
            "Sign in to your Belvarex account to download translation packs."),
        DictionarySyncStatus.KeyMissing => ("Sync_Status_KeyMissing",
            "Your sign-in needs a refresh. Sign out, sign in again and retry."),
        DictionarySyncStatus.Offline => ("Sync_Status_Offline",
            "Can't reach Belvarex right now. The packs you already have still work."),
        DictionarySyncStatus.NothingListed => ("Sync_Status_NothingListed",
            "No translation pack is out for this game and language yet. It will download on its own once it's ready."),
        DictionarySyncStatus.Failed => ("Sync_Status_Failed",
            "The download didn't finish. Try again in a moment."),
        _ => null,
    };
}

/// <summary>
/// What one sync run produced.
/// </summary>
public sealed class DictionarySyncResult
{
    /// <summary>
    /// Set within the assembly so that the sync run, then SettleAfterDownloads, decide the final
    /// value.
    /// </summary>
    public DictionarySyncStatus Status { get; internal set; }
    /// <summary>
    /// Created with the result and never replaced, so callers can add to it without a null check.
    /// </summary>
    public List<string> Messages { get; } = new();

    /// <summary>
    /// Pack version changes recorded during the run.
    /// </summary>
    public List<GI_Subtitles.Services.Notices.PackVersionChange> VersionChanges { get; } = new();

    /// <summary>
    /// These counts start at zero and only the sync code can change them; SettleAfterDownloads
    /// reads Skipped against the other three.
    /// </summary>
    public int Downloaded { get; internal set; }
    public int UpToDate { get; internal set; }
    public int Relabelled { get; internal set; }
    public int Skipped { get; internal set; }
    public int Failed { get; internal set; }
    /// <summary>
    /// Depends only on the Failed count, not on Status, so a run reported as NothingListed is still
    /// Ok.
    /// </summary>
    public bool Ok => Failed == 0;

    /// <summary>
    /// A run that downloaded, confirmed and relabelled nothing but skipped something had
    /// nothing to fetch, so it is reported as such rather than as a plain success.
    /// </summary>
    internal void SettleAfterDownloads()
    {
        // Only an Ok run is relabelled, so a failure or sign-in status set earlier is kept.
        // Example: Skipped 3 with Downloaded, UpToDate and Relabelled all 0 becomes NothingListed,
        // but a single UpToDate pack keeps it Ok.
        if (Status == DictionarySyncStatus.Ok && Skipped > 0 && Downloaded + UpToDate + Relabelled == 0)
            Status = DictionarySyncStatus.NothingListed;
    }
}
