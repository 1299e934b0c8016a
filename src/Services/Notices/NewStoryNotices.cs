using GI_Subtitles.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GI_Subtitles.Services.Notices;

/// <summary>
/// The seen-marks for new story: one entry per game. A mark is
/// compared against that game's own newest version, never one value across every game.
/// </summary>
public sealed class NewStoryNotices
{
    /// <summary>The off switch's key, over the same live settings file as the other notices.</summary>
    public const string EnabledKey = "NewStory.Enabled";

    /// <summary>The seen-marks' key — one entry per game the notice has raised the newest version of.</summary>
    public const string NoticedKey = "NewStory.Noticed";

    /// <summary>The list of acknowledged balloons — one mark per game, written when a balloon is dismissed.</summary>
    public const string AcknowledgedKey = "NewStory.Acknowledged";

    /// <summary>
    /// The list of balloons raised but not yet acknowledged, in arrival order. A balloon whose
    /// moment has passed is left out when the list is read.
    /// </summary>
    public const string PendingKey = "NewStory.Pending";

    private readonly INewStoryStore _store;
    private readonly object _gate = new object();

    // Raised but not yet delivered this session — the window that starts the service asks for them
    // once, when it is there to be told about them. The durable record is the pending list.
    private readonly List<NewStoryNotice> _undelivered = new List<NewStoryNotice>();

    /// <summary>The store the marks are read from and written to.</summary>
    public NewStoryNotices(INewStoryStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>The live instance over the shared config file.</summary>
    public static NewStoryNotices Default { get; } = new(new ConfigNewStoryStore());

    /// <summary>Raised when a new story notice is raised.</summary>
    public event Action Raised;

    /// <summary>Raised when the state behind <see cref="Current"/> changes — raised, acknowledged or switched off.</summary>
    public event Action Changed;

    /// <inheritdoc cref="INewStoryStore.Enabled"/>
    public bool Enabled => _store.Enabled;

    /// <summary>
    /// Remembers the newest version of every new game version in <paramref name="changes"/> that
    /// is not already remembered for that game, and returns the notices raised. <paramref
    /// name="now"/> is passed in so the caller and the test both say the same thing.
    /// </summary>
    public IReadOnlyList<NewStoryNotice> Offer(IEnumerable<PackVersionChange> changes, DateTimeOffset now)
    {
        var raised = new List<NewStoryNotice>();
        if (changes == null) return raised;

        lock (_gate)
        {
            foreach (var change in changes)
            {
                if (!NewStoryRules.IsNewGameVersion(change, out var version)) continue;

                var notice = new NewStoryNotice(change.Game.Trim().ToLowerInvariant(), version, now);

                // The marks are re-read for each change, so two changes for one game in one pass
                // raise only the higher one when it comes first.
                var noticed = _store.Read(NoticedKey);
                if (NewStoryMarks.Covers(noticed, notice.Game, version))
                    continue;

                // Off: the mark is recorded so the store says nothing is owed, but no balloon is
                // raised, queued, or handed to the next read.
                var raise = _store.Enabled;
                // The pending list is written before the mark. A crash between the two leaves the
                // mark unraised, so the version is offered again rather than lost.
                if (raise)
                {
                    // Only one pending balloon per game is kept: a newer version replaces the
                    // older one's entry.
                    var pending = Decoded(_store.Read(PendingKey))
                        .Where(p => !SameGame(p, notice))
                        .Append(notice);
                    _store.Write(PendingKey, pending.Select(NewStoryRules.Encode).ToList());
                }

                _store.Write(NoticedKey, NewStoryMarks.With(noticed, notice.Game, version));

                if (raise)
                {
                    _undelivered.Add(notice);
                    raised.Add(notice);
                }
            }
        }

        // Events fire outside the lock so a listener calling back into this class cannot deadlock.
        if (raised.Count > 0)
        {
            Notify(Raised);
            Notify(Changed);
        }

        return raised;
    }

    /// <summary>Takes the notices raised but not yet delivered, and forgets them.</summary>
    public IReadOnlyList<NewStoryNotice> TakeUndelivered()
    {
        lock (_gate)
        {
            var taken = _undelivered.ToList();
            _undelivered.Clear();
            return taken;
        }
    }

    /// <summary>
    /// The balloon that should be on screen right now — the one raised most recently among those
    /// still fresh — or <see langword="null"/> while nothing is pending or the notice is off. An
    /// entry this build cannot read, or one whose moment has passed, reads back as nothing rather
    /// than as a notice about it.
    /// </summary>
    public NewStoryNotice Current(DateTimeOffset now)
    {
        // The switch is checked before the lock; when off, nothing reads as pending even if
        // entries remain.
        if (!_store.Enabled) return null;
        lock (_gate)
        {
            // Several games can be pending at once; only the latest raised is the one on screen.
            return Shown(now).OrderByDescending(p => p.RaisedAt).FirstOrDefault();
        }
    }

    /// <summary>True when <paramref name="notice"/> is still fresh and not yet acknowledged.</summary>
    public bool IsPending(NewStoryNotice notice, DateTimeOffset now)
    {
        if (notice == null || !_store.Enabled) return false;
        lock (_gate)
        {
            return Shown(now).Any(p => string.Equals(p.Id, notice.Id, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Acknowledges one balloon — records it among the acknowledged, and drops it from the pending
    /// list and from what is still undelivered.
    /// </summary>
    public void Dismiss(NewStoryNotice notice)
    {
        if (notice == null) return;

        lock (_gate)
        {
            // The acknowledged mark covers this version and every older one of the same game.
            _store.Write(AcknowledgedKey,
                NewStoryMarks.With(_store.Read(AcknowledgedKey), notice.Game, notice.Version));
            var pending = Decoded(_store.Read(PendingKey))
                .Where(p => !string.Equals(p.Id, notice.Id, StringComparison.OrdinalIgnoreCase));
            _store.Write(PendingKey, pending.Select(NewStoryRules.Encode).ToList());
            _undelivered.RemoveAll(p => string.Equals(p.Id, notice.Id, StringComparison.OrdinalIgnoreCase));
        }

        Notify(Changed);
    }

    /// <summary>
    /// True when a "new_version" release note names a game version that has already been
    /// acknowledged for that game.
    /// </summary>
    public bool Acknowledges(string noteGame, string noteGameVersion, string noteKind)
    {
        if (!string.Equals(noteKind, NewStoryText.NewVersionKind, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!GameVersion.TryParse(noteGameVersion, out var version))
            return false;
        lock (_gate)
        {
            return NewStoryMarks.Covers(_store.Read(AcknowledgedKey), noteGame, version);
        }
    }

    /// <summary>
    /// The settings window changed the switch. When the notice is off, the pending list is spent
    /// and anything not yet delivered is dropped with it, so a notice that is no longer wanted
    /// cannot come back.
    /// </summary>
    public void OnEnabledChanged()
    {
        if (!_store.Enabled)
        {
            lock (_gate)
            {
                _undelivered.Clear();
                // The write is skipped when the list is already empty, sparing a config write.
                if (_store.Read(PendingKey).Count > 0)
                    _store.Write(PendingKey, Array.Empty<string>());
            }
        }
        // Changed fires whichever way the switch moved, so listeners re-read Current.
        Notify(Changed);
    }

    private List<NewStoryNotice> Shown(DateTimeOffset now)
    {
        // A balloon is shown only while fresh and not covered by an acknowledged mark for its
        // game.
        var acknowledged = _store.Read(AcknowledgedKey);
        return Decoded(_store.Read(PendingKey)).Where(p =>
            NewStoryRules.IsFresh(p, now) && !NewStoryMarks.Covers(acknowledged, p.Game, p.Version)).ToList();
    }

    private static bool SameGame(NewStoryNotice a, NewStoryNotice b)
        => string.Equals(a.Game, b.Game, StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads the entries back, dropping any this build cannot make sense of.</summary>
    private static IEnumerable<NewStoryNotice> Decoded(IEnumerable<string> entries)
    {
        foreach (var entry in entries ?? Array.Empty<string>())
            if (NewStoryRules.TryDecode(entry, out var notice)) yield return notice;
    }

    /// <summary>Delivers an event without letting one failing listener stop the rest.</summary>
    private static void Notify(Action handlers)
    {
        if (handlers != null)
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception ex)
                {
                    Logger.Log.Warn($"New story notice: a listener failed: {ex.Message}");
                }
            }
    }
}
