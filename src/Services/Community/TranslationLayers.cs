using System.Collections.Frozen;
using System.IO;
using System.Linq;
using GI_Subtitles.Services.QuickTranslate;

namespace GI_Subtitles.Services.Community;

/// <summary>
/// The two layers that stand between the packaged translation and the words on the screen.<br/>
/// A <b><see cref="UserFix">fix</see></b> is a line the user corrected to their own taste. A <b>community entry</b> is a line taken from the
/// community overlay. A fix beats the overlay, which beats the pack's value.
/// <para/>
/// This is the single writer of those two files. Every lookup reads an immutable snapshot held in one field; a save or an overlay page
/// republishes the snapshot and raises <see cref="Changed"/>. A failed read or a failed save keeps what was there before.
/// </summary>
public sealed class TranslationLayers
{
    private readonly object _gate = new();
    private readonly string _userPath;
    private readonly string _communityPath;

    private volatile Snapshot _snapshot = Snapshot.Empty;
    private Dictionary<string, UserFix> _user = new(StringComparer.Ordinal);
    private Dictionary<string, CommunityEntry> _community = new(StringComparer.Ordinal);

    public TranslationLayers(string game, string wireGame, string lang, string userFile, string communityFile)
    {
        Game = game ?? "";
        WireGame = wireGame ?? "";
        Lang = lang ?? "";
        _userPath = userFile ?? throw new ArgumentNullException(nameof(userFile));
        _communityPath = communityFile ?? throw new ArgumentNullException(nameof(communityFile));
    }

    /// <summary>Pack folder name.</summary>
    public string Game { get; }

    /// <summary>Pack folder name as written into both layer files.</summary>
    public string WireGame { get; }
    public string Lang { get; }

    /// <summary>Where the overlay on disk is, for error messages; the class reads and writes it itself.</summary>
    internal string CommunityFilePath => _communityPath;

    /// <summary>Raised when any answer changes, on whichever thread made the change.<br/>
    /// A listener marshals onto its own UI thread.</summary>
    public event EventHandler? Changed;

    /// <summary><c>true</c> when neither fixes nor overlay lines are loaded.</summary>
    public bool IsEmpty => _snapshot.IsEmpty;

    /// <summary>Fixes currently loaded; zero until a lookup, a save or an overlay pull has read the file in.</summary>
    public int UserFixCount => _snapshot.User.Count;

    /// <summary>Overlay lines currently loaded; zero until the overlay file has been read in.</summary>
    public int CommunityCount => _snapshot.Community.Count;

    /// <summary>
    /// True once both files on disk have been read. Before that, a <c>null</c> <see cref="CommunitySince"/> only means the file was not read yet.
    /// </summary>
    public bool IsLoaded => _userLoaded && _communityLoaded;

    // Whether each file has been read. A file that could not be read stays unread, so the next call tries again.
    private volatile bool _userLoaded;
    private volatile bool _communityLoaded;

    /// <summary>The stamp the overlay file records as its last update.</summary>
    public string? CommunitySince
    {
        get
        {
            lock (_gate)
                return _since;
        }
    }

    private string? _since;

    // --- The overlay pull: one in flight at a time, and a rest between pulls. ---

    private int _overlayInFlight;
    private long _overlayNextTicks;  // tick count; 0 reads "no next pull on record"
    private int _overlayFailures;    // consecutive failures

    /// <summary>Claims the right to run one pull. Returns <c>false</c> while another pull is running, or while the next pull is still scheduled
    /// no more than <paramref name="longestWait"/> ahead, unless <paramref name="force"/> is set.</summary>
    internal bool TryBeginOverlayFetch(DateTime nowUtc, bool force, TimeSpan longestWait)
    {
        // Only one pull may run at a time: the flag goes 0 to 1 here and only EndOverlayFetch or
        // the rest check below sets it back to 0.
        if (Interlocked.CompareExchange(ref _overlayInFlight, 1, 0) != 0)
            return false;  // somebody is downloading this log right now

        long nextTicks = Interlocked.Read(ref _overlayNextTicks);
        // A next pull scheduled further ahead than longestWait does not hold this one back. A
        // value of 0 means no pull has ended yet, so the first call always proceeds.
        bool resting = nextTicks != 0 && nowUtc.Ticks < nextTicks && nextTicks - nowUtc.Ticks <= longestWait.Ticks;
        if (force || !resting)
            return true;

        // The claim was taken before the schedule was checked, so a refused call must hand it back
        // or no pull could ever start again.
        Interlocked.Exchange(ref _overlayInFlight, 0);
        return false;
    }

    /// <summary>Says a pull is no longer running and schedules the next one <paramref name="untilNext"/> from now. Returns the count of
    /// consecutive failures so the caller can log the first one loudly and the rest quietly.</summary>
    internal int EndOverlayFetch(DateTime nowUtc, bool failed, TimeSpan untilNext)
    {
        // A success resets the streak and returns 0. The first failure after a success returns 1,
        // which lets the caller log it once loudly.
        int failures = 0;
        if (failed)
            failures = Interlocked.Increment(ref _overlayFailures);
        else
            Interlocked.Exchange(ref _overlayFailures, 0);

        // The next pull is scheduled before the in-flight flag is released, so a caller that wins
        // the flag straight away already sees the new rest.
        Interlocked.Exchange(ref _overlayNextTicks, (nowUtc + untilNext).Ticks);
        Interlocked.Exchange(ref _overlayInFlight, 0);
        return failures;
    }

    /// <summary>
    /// The text to show for one line.<br/>
    /// The user's fix when they have one; otherwise the community line when it has one; otherwise <paramref name="packValue"/>.
    /// Answers from the snapshot and never reads a file.
    /// </summary>
    public string Resolve(string enKey, string packValue)
    {
        // The field is read once so both layers come from the same published picture, even while a
        // save republishes it.
        var snapshot = _snapshot;
        // With nothing loaded, or with an empty key, the pack's value is returned as it is.
        if (snapshot.IsEmpty || string.IsNullOrEmpty(enKey))
            return packValue;

        if (TryUser(snapshot, enKey, out var fix))
            return fix.Text;

        // The community snapshot holds only targets. An entry whose target was empty was removed
        // on apply, so a hit here is never empty.
        return TryCommunity(snapshot, enKey, out string? target) ? target! : packValue;
    }

    /// <summary>
    /// The community overlay's line, or <paramref name="packValue"/> when it has none. The user's fix is deliberately not consulted here;
    /// a caller that wants it asks <see cref="TryGetUserFix"/>.
    /// </summary>
    public string ResolveShared(string enKey, string packValue)
    {
        var snapshot = _snapshot;
        if (string.IsNullOrEmpty(enKey))
            return packValue;

        return TryCommunity(snapshot, enKey, out string? target) ? target! : packValue;
    }

    /// <summary>The fix stored under this English key, or <c>null</c>.</summary>
    public bool TryGetUserFix(string enKey, out UserFix? fix)
    {
        fix = null;
        return !string.IsNullOrEmpty(enKey) && TryUser(_snapshot, enKey, out fix);
    }

    /// <summary>Every fix currently loaded, most recently saved first.</summary>
    public IReadOnlyList<UserFix> UserFixes
        => _snapshot.User.Values.OrderByDescending(f => f.SavedAt).ThenBy(f => f.En, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Wraps <paramref name="probe"/> so that a matched line's value goes through <see cref="Resolve"/>.
    /// <para/>
    /// <c>null</c> in, <c>null</c> out. A probe whose value is unchanged is handed back as it came.
    /// </summary>
    public Func<string, MatchProbe>? Over(Func<string, MatchProbe>? probe)
    {
        if (probe == null)
            return null;
        return text =>
        {
            // Lines without a key or a value pass straight through unchanged, including the
            // probe's own Ambiguous flag.
            var hit = probe(text);
            if (string.IsNullOrEmpty(hit.Key) || string.IsNullOrEmpty(hit.Value))
                return hit;
            string value = Resolve(hit.Key, hit.Value);
            // Resolve hands back the same string instance when no layer matched, so a reference
            // check tells whether anything was replaced.
            return ReferenceEquals(value, hit.Value) ? hit : new(value, hit.Key, hit.Ambiguous);
        };
    }

    // The exact key first; a key with whitespace at either end is also tried trimmed. Reads the snapshot and never the files.
    private static bool TryUser(Snapshot s, string key, out UserFix? fix)
    {
        if (s.User.Count == 0)
        {
            fix = null;
            return false;
        }
        // An ordinal exact match is tried first; the trimmed retry only runs when the key actually
        // has whitespace at an end.
        if (s.User.TryGetValue(key, out fix))
            return true;
        return HasEdgeWhitespace(key)
            && s.HasUserSpan
            && s.UserBySpan.TryGetValue(key.AsSpan().Trim(), out fix);
    }

    private static bool TryCommunity(Snapshot s, string key, out string? target)
    {
        if (s.Community.Count == 0)
        {
            target = null;
            return false;
        }
        if (s.Community.TryGetValue(key, out target))
            return true;
        return HasEdgeWhitespace(key)
            && s.HasCommunitySpan
            && s.CommunityBySpan.TryGetValue(key.AsSpan().Trim(), out target);
    }

    private static bool HasEdgeWhitespace(string key)
        => key.Length > 0 && (char.IsWhiteSpace(key[0]) || char.IsWhiteSpace(key[^1]));

    // --- Loading: either file answers alone, and either answer publishes the snapshot. ---

    public void EnsureLoaded()
    {
        bool changed;
        lock (_gate)
        {
            // A non-short-circuit | is used so both files are read even when the first one already
            // reports a change.
            changed = LoadUserLocked() | LoadCommunityLocked();
            if (changed)
                PublishLocked();
        }

        if (changed)
            RaiseChanged();
    }

    // A file that fails to read keeps whatever the last good read left in place.
    private bool LoadUserLocked()
    {
        if (_userLoaded)
            return false;
        var user = LayerFiles.ReadUserFixes(_userPath, out var state);
        if (state == LayerFileState.Unreadable)
            return false;   // not marked loaded, so the next lookup or save tries again
        _user = user;
        _userLoaded = true;
        // An empty file that was read still counts as loaded but reports no change, because the
        // empty snapshot already says the same.
        return user.Count > 0;
    }

    private bool LoadCommunityLocked()
    {
        if (_communityLoaded)
            return false;
        var community = LayerFiles.ReadCommunity(_communityPath, out var since, out var state);
        if (state == LayerFileState.Unreadable)
            return false;
        _community = community;
        _since = since;
        _communityLoaded = true;
        return community.Count > 0;
    }

    // An immutable picture of both layers, published as ONE reference. A lookup reads it without a lock and without a file. The alternate
    // lookups let a trimmed span be looked up without building a string first.
    private sealed class Snapshot
    {
        public readonly FrozenDictionary<string, string> Community;
        public readonly FrozenDictionary<string, UserFix> User;
        public readonly FrozenDictionary<string, string>.AlternateLookup<ReadOnlySpan<char>> CommunityBySpan;
        public readonly FrozenDictionary<string, UserFix>.AlternateLookup<ReadOnlySpan<char>> UserBySpan;
        public readonly bool HasCommunitySpan;
        public readonly bool HasUserSpan;
        public readonly bool IsEmpty;   // both empty

        public Snapshot(IDictionary<string, string> community, IDictionary<string, UserFix> user)
        {
            // The frozen copies are taken here, so later edits to _user or _community cannot leak
            // into a published snapshot.
            Community = community.ToFrozenDictionary(StringComparer.Ordinal);
            User = user.ToFrozenDictionary(StringComparer.Ordinal);
            HasCommunitySpan = Community.TryGetAlternateLookup(out CommunityBySpan);
            HasUserSpan = User.TryGetAlternateLookup(out UserBySpan);
            IsEmpty = Community.Count == 0 && User.Count == 0;
        }

        public static readonly Snapshot Empty = new(new Dictionary<string, string>(), new Dictionary<string, UserFix>());
    }

    private void PublishLocked()
    {
        var community = new Dictionary<string, string>(_community.Count, StringComparer.Ordinal);
        foreach (var pair in _community)
            community[pair.Key] = pair.Value.Target;

        // The snapshot is replaced as one reference; readers see either the old picture or the new
        // one, never a mix.
        _snapshot = new Snapshot(community, _user);
    }

    // Out of the lock, on the thread that made the change; a listener that throws is logged and changes nothing.
    private void RaiseChanged()
    {
        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // A listener's exception stops the listeners after it but is not passed back to the
            // caller, whose save has already been written.
            Common.Logger.Log.Warn($"Translation layers: a Changed listener threw: {ex.Message}");
        }
    }

    // --- A user's fix. ---------------------------------------------------------------------------------------------------

    /// <summary>Save one answer under its English key, replacing anything already there, and republish the snapshot.</summary>
    public void SaveUserFix(UserFix fix)
    {
        // An empty text is refused rather than stored, because a fix with no words would hide the
        // pack's line.
        if (fix == null || fix.En.Length == 0 || fix.Text.Length == 0)
            throw new ArgumentException("A fix needs an English key and a text.", nameof(fix));

        lock (_gate)
        {
            RequireUserFileLocked();
            // A copy is built so that if the write throws, _user and the snapshot still hold the
            // previous fixes.
            var user = new Dictionary<string, UserFix>(_user, StringComparer.Ordinal) { [fix.En] = fix };
            // The file is written before the in-memory state, so a failed write leaves memory
            // matching what is on disk.
            LayerFiles.WriteUserFixes(_userPath, WireGame, Lang, user.Values);
            _user = user;
            PublishLocked();
        }
        RaiseChanged();
    }

    /// <summary>
    /// Erase the fix stored under this English key. The line goes back to the answer below it.<br/>
    /// Returns <c>false</c> when there was no such fix.
    /// </summary>
    public bool RemoveUserFix(string enKey)
    {
        // The key is trimmed before removal, so a fix saved under a key with edge spaces cannot be
        // removed by this key.
        string key = (enKey ?? "").Trim();
        if (key.Length == 0)
            return false;

        lock (_gate)
        {
            RequireUserFileLocked();
            if (!_user.ContainsKey(key))
                return false;
            var user = new Dictionary<string, UserFix>(_user, StringComparer.Ordinal);
            user.Remove(key);
            LayerFiles.WriteUserFixes(_userPath, WireGame, Lang, user.Values);
            _user = user;
            PublishLocked();
        }
        RaiseChanged();
        return true;
    }

    // --- Overlay entries. --------------------------------------------------------------------------------

    /// <summary>Fold a downloaded list into the cached one, replacing any line already there.</summary>
    internal int MergeCommunity(IEnumerable<CommunityEntry> entries)
        => entries == null ? 0 : ApplyOverlay(new CommunityOverlayPage(entries.ToList(), null, false));

    /// <summary>Apply one already-fetched overlay page under the gate and return the number of lines that changed. A full page replaces the
    /// catalogue; an entry with an empty target removes its line. An unreadable catalogue is not replaced by an empty one: an
    /// <see cref="IOException"/> is thrown and the cache stays as it was.</summary>
    public int ApplyOverlay(CommunityOverlayPage page)
    {
        if (page == null)
            return 0;

        int changed = 0;
        bool published;
        lock (_gate)
        {
            // This returns true only when this call did the first read and found entries; that
            // alone is enough to force a publish later.
            bool firstReadFoundEntries = LoadCommunityLocked();
            if (!_communityLoaded)
                throw new IOException(Path.GetFileName(_communityPath) + " could not be read; the cached overlay was left as it is.");

            var before = _community;
            // A full page starts from empty with no stamp, so any line missing from the page is
            // dropped.
            var next = page.Full
                ? new Dictionary<string, CommunityEntry>(StringComparer.Ordinal)
                : new Dictionary<string, CommunityEntry>(before, StringComparer.Ordinal);
            string? since = page.Full ? null : _since;

            // Entries are applied oldest accepted first, so when a key repeats, the latest
            // acceptance wins.
            foreach (var entry in page.Entries.Where(entry => entry != null && entry.En.Length > 0).OrderBy(entry => entry.AcceptedAtValue))
            {
                if (entry.Target.Length == 0)
                    next.Remove(entry.En);
                else
                    next[entry.En] = entry;
                since = CommunityEntry.Later(since, entry.AcceptedAt);
            }
            // An explicit Until on the page overrides the stamp built from the entries.
            if (page.Until != null)
                since = page.Until;

            changed = CountChanges(before, next);
            // The file is rewritten when only the stamp moved as well, so the next pull resumes
            // from the new point.
            if (changed > 0 || !string.Equals(since, _since, StringComparison.Ordinal))
            {
                LayerFiles.WriteCommunity(_communityPath, WireGame, Lang, since, next.Values);
                _community = next;
                _since = since;
            }

            // The snapshot is rebuilt when lines changed or the first read happened here, since
            // either one alters what lookups see.
            published = changed > 0 || firstReadFoundEntries;
            if (published)
                PublishLocked();
        }

        if (published)
            RaiseChanged();
        return changed;
    }

    private static int CountChanges(Dictionary<string, CommunityEntry> before, Dictionary<string, CommunityEntry> after)
    {
        int changed = 0;
        foreach (var pair in after)
            if (!before.TryGetValue(pair.Key, out var old) || !string.Equals(old.Target, pair.Value.Target, StringComparison.Ordinal))
                changed++;
        foreach (string removed in before.Keys)
            if (!after.ContainsKey(removed))
                changed++;
        return changed;
    }

    private void RequireUserFileLocked()
    {
        // A lazy first read is published before a save, so the change event that follows carries
        // both the old fixes and the new one.
        if (LoadUserLocked())
            PublishLocked();
        if (!_userLoaded)
            throw new IOException(Path.GetFileName(_userPath) + " could not be read, so it was not overwritten.");
    }

}
