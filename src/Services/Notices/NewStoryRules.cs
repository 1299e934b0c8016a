using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GI_Subtitles.Services.Notices;

/// <summary>
/// Picking out which manifest entries are brand-new game versions, and keeping each one inside
/// its fourteen days. This is a pure function on a value already in
/// memory — no UI, no config file, no network — so it is exercised directly by the test project
/// rather than behind a fake.
/// </summary>
public static class NewStoryRules
{
    /// <summary>The only language the notice is usable in today.</summary>
    public const string NoticeLanguage = "pl";

    /// <summary>The notice's own window: a version raised today stays fresh for fourteen days.</summary>
    public const int PendingDays = 14;

    /// <summary>How far ahead of "now" is still taken as honest — a clock set a day fast.</summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromDays(1);

    /// <summary>
    /// A notice is fresh from a day before its raise time (clock skew) until just under fourteen
    /// days after. Example: raised at day 0, it is fresh at day 13.9 and stale at day 14 exactly.
    /// </summary>
    public static bool IsFresh(NewStoryNotice notice, DateTimeOffset now)
    {
        // A null notice is never fresh, so a failed decode can be passed straight in.
        if (notice == null) return false;
        var age = now - notice.RaisedAt;
        // Both ends are strict: an age of exactly fourteen days, or exactly one day in the future,
        // is stale.
        return age < TimeSpan.FromDays(PendingDays) && age > -ClockSkew;
    }

    /// <summary>The seen-marks key for one game version — the game name is lower-cased throughout.</summary>
    public static string IdOf(string game, GameVersion version)
        => $"{(game ?? string.Empty).Trim().ToLowerInvariant()}/{version}";

    /// <summary>
    /// True when <paramref name="change"/> is a new <em>game</em> version in the notice language,
    /// and <paramref name="arrived"/> is what it moves to. A comparison that does not read as a
    /// version on one side — a store suffix, an odd shape — is a false, not a thrown exception.
    /// </summary>
    public static bool IsNewGameVersion(PackVersionChange change, out GameVersion arrived)
    {
        arrived = default;
        // A change without a game name cannot be keyed, so it never raises a notice.
        if (change == null || string.IsNullOrWhiteSpace(change.Game)) return false;
        // The language is trimmed and compared case-insensitively, so " PL" still counts.
        if (!string.Equals(change.Language?.Trim(), NoticeLanguage, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!GameVersion.TryParse(change.FromVersion, out var from)) return false;
        if (!GameVersion.TryParse(change.ToVersion, out var to)) return false;
        // Only a move upward counts; the same version or a rollback raises nothing.
        if (to.CompareTo(from) <= 0) return false;

        arrived = to;
        return true;
    }

    /// <summary>Writes a notice as one persisted entry — a single line of characters the config key can hold.</summary>
    public static string Encode(NewStoryNotice n)
        => $"{n.Id}@{n.RaisedAt.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Reads a persisted entry back — an entry it cannot make sense of is <see langword="false"/> and
    /// <paramref name="notice"/> left <see langword="null"/>, so a broken key reads back empty.
    /// </summary>
    public static bool TryDecode(string entry, out NewStoryNotice notice)
    {
        notice = null;
        if (string.IsNullOrWhiteSpace(entry)) return false;

        // The last '@' is taken so the timestamp is always the final segment.
        var at = entry.LastIndexOf('@');
        // The first '/' ends the game name; the game must be non-empty and the version must sit
        // between the slash and the '@'.
        var slash = entry.IndexOf('/');
        // Example: "g/1@5" has slash = 1 and at = 3, which passes; "g/@5" has at equal to
        // slash + 1 and is rejected.
        if (slash <= 0 || at <= slash + 1) return false;

        var game = entry[..slash].Trim().ToLowerInvariant();
        if (game.Length == 0 || !GameVersion.TryParse(entry[(slash + 1)..at], out var version))
            return false;
        // NumberStyles.None refuses a sign, spaces and separators, so negative seconds never
        // parse.
        if (!long.TryParse(entry.AsSpan(at + 1), NumberStyles.None, CultureInfo.InvariantCulture,
                out var seconds))
            return false;

        DateTimeOffset raisedAt;
        try
        {
            // Seconds beyond the range DateTimeOffset can hold throw; that throw becomes a false
            // rather than a crash.
            raisedAt = DateTimeOffset.FromUnixTimeSeconds(seconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }

        notice = new NewStoryNotice(game, version, raisedAt);
        return true;
    }
}

/// <summary>
/// The seen-marks: for each game, the newest version already raised. A new version of a game is
/// any version newer than <em>that game's</em> mark — a mark is compared against that game's own
/// newest, never one value across every game.
/// </summary>
public static class NewStoryMarks
{
    /// <summary>The newest version per game, keyed on the game's own white-space-trimmed, lower-cased name.</summary>
    public static IReadOnlyDictionary<string, GameVersion> Read(IEnumerable<string> entries)
    {
        // Duplicate entries for one game collapse to the highest version, so a set read back with
        // repeats still holds one mark per game.
        var map = new Dictionary<string, GameVersion>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            var slash = entry.IndexOf('/');
            // An entry with no '/' or one that starts with '/' has no game and is skipped, not
            // thrown.
            if (slash <= 0) continue;

            var game = entry[..slash].Trim().ToLowerInvariant();
            if (game.Length == 0 || !GameVersion.TryParse(entry[(slash + 1)..], out var version))
                continue;
            // A lower version never replaces a mark, so the order of entries does not matter.
            if (!map.TryGetValue(game, out var mark) || version.CompareTo(mark) > 0)
                map[game] = version;
        }

        return map;
    }

    /// <summary>
    /// True when a version is already at or below its own game's mark — not "true for every
    /// game", which is what holding one newest value did.
    /// </summary>
    public static bool Covers(IEnumerable<string> entries, string game, GameVersion version)
        => !string.IsNullOrWhiteSpace(game)
           && Read(entries).TryGetValue(game.Trim(), out var mark)
           && version.CompareTo(mark) <= 0;

    /// <summary>The entries a game's newer version adds to the set — its own mark raised; every other game untouched.</summary>
    public static IReadOnlyList<string> With(IEnumerable<string> entries, string game, GameVersion version)
    {
        // Read already lower-cases keys; the copy keeps the case-insensitive lookup.
        var map = new Dictionary<string, GameVersion>(Read(entries), StringComparer.OrdinalIgnoreCase);
        var id = (game ?? string.Empty).Trim().ToLowerInvariant();
        // An empty game adds nothing, and an older version leaves the existing mark in place.
        if (id.Length > 0 && (!map.TryGetValue(id, out var mark) || version.CompareTo(mark) > 0))
            map[id] = version;

        // Ordinal ordering makes the written list stable, so the same marks always write the same
        // entries.
        return map.OrderBy(m => m.Key, StringComparer.Ordinal)
            .Select(m => NewStoryRules.IdOf(m.Key, m.Value)).ToList();
    }
}

/// <summary>
/// The balloons waiting to be shown — in the order they arrived, one on screen at a time.
/// </summary>
public sealed class NewStoryBalloonQueue
{
    private readonly List<NewStoryNotice> _waiting = new List<NewStoryNotice>();

    /// <summary>How many balloons are still waiting.</summary>
    public int Count => _waiting.Count;

    /// <summary>Adds the notices raised by a change pass — <see cref="NewStoryNotices.Offer"/>'s result.</summary>
    public void Add(IEnumerable<NewStoryNotice> notices)
    {
        foreach (var n in notices ?? Array.Empty<NewStoryNotice>())
        {
            // Ids are compared case-insensitively; a second notice for the same id is dropped, so
            // a balloon never queues twice.
            if (n == null || _waiting.Any(w => string.Equals(w.Id, n.Id, StringComparison.OrdinalIgnoreCase)))
                continue;
            _waiting.Add(n);
        }
    }

    /// <summary>
    /// Keeps only the balloons that may still be shown — one acknowledged or expired meanwhile
    /// does not get a second life.
    /// </summary>
    public void KeepOnly(Func<NewStoryNotice, bool> stillPending)
        => _waiting.RemoveAll(n => !stillPending(n));

    /// <summary>The balloon to show next, removed from the queue; <see langword="null"/> when there is none.</summary>
    public NewStoryNotice TakeNext()
    {
        if (_waiting.Count == 0) return null;
        var next = _waiting[0];
        _waiting.RemoveAt(0);
        return next;
    }
}
