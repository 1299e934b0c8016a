using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GI_Subtitles.Common;

namespace GI_Subtitles.Services.Community;

/// <summary>
/// <b>One</b> outgoing suggestion, as it waits on disk. A new one gets a fresh id and empty texts.
/// </summary>
public sealed record PendingSuggestion
{
    /// <summary>
    /// A fresh random id per instance; a `with` copy keeps the source's id.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Game { get; init; } = "";
    public string Lang { get; init; } = "";
    public string EnText { get; init; } = "";
    public string CurrentText { get; init; } = "";
    public string SuggestedText { get; init; } = "";
    public string Speaker { get; init; } = "";
    public string ContextPrev { get; init; } = "";
    public string Note { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public int Attempts { get; init; }
    public DateTimeOffset NextAttemptAt { get; init; }
    public string LastError { get; init; } = "";

    /// <summary>Is this about the same line — same game, language and trimmed English text?</summary>
    internal bool SameLine(PendingSuggestion other) =>
        other != null
        && string.Equals(Game, other.Game, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Lang, other.Lang, StringComparison.OrdinalIgnoreCase)
        && string.Equals((EnText ?? "").Trim(), (other.EnText ?? "").Trim(), StringComparison.Ordinal);
}

/// <summary>
/// Every suggestion this machine still owes the community.
///
/// The file is the whole queue: read it on first use, keep it current in memory, and write it
/// back after every change.
/// </summary>
public sealed class SuggestionQueue
{
    /// <summary>No suggestion waits longer than this: <see cref="Due"/> drops older ones.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

    /// <summary>The first retry waits this long; it doubles, capped at
    /// <see cref="MaxRetry"/>.</summary>
    public static readonly TimeSpan FirstRetry = TimeSpan.FromMinutes(1);

    /// <summary>The longest a waiting suggestion waits between tries.</summary>
    public static readonly TimeSpan MaxRetry = TimeSpan.FromHours(6);

    /// <summary>The hard ceiling on waiting suggestions. At the ceiling the OLDEST waiting rows go,
    /// never the new one.</summary>
    public const int MaxItems = 200;

    private readonly string _path;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();
    private bool _loaded;
    private List<PendingSuggestion> _items = new();

    /// <param name="path">The machine's queue file.</param>
    /// <param name="clock">Injectable clock so age and backoff can be tested without waiting in
    /// real time.</param>
    public SuggestionQueue(string path, Func<DateTimeOffset>? clock = null)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The file this queue is kept in.</summary>
    public string FilePath => _path;

    /// <summary>How many suggestions still await delivery.</summary>
    public int Count { get { lock (_gate) { EnsureLoadedLocked(); return _items.Count; } } }

    /// <summary>Every waiting suggestion, in queue order.</summary>
    public IReadOnlyList<PendingSuggestion> Items
    {
        // A snapshot copy, so callers never see or cause changes under the lock.
        get { lock (_gate) { EnsureLoadedLocked(); return _items.ToList(); } }
    }

    /// <summary>How long a suggestion that has now failed <paramref name="attempts"/> times waits
    /// before the next try: <see cref="FirstRetry"/>, doubling with each further attempt, capped
    /// at <see cref="MaxRetry"/>.</summary>
    public static TimeSpan Backoff(int attempts) =>
        attempts <= 1
            ? FirstRetry
            : TimeSpan.FromMinutes(Math.Min(
                FirstRetry.TotalMinutes * Math.Pow(2, Math.Min(attempts - 1, 16)),
                MaxRetry.TotalMinutes));

    /// <summary>Queue a suggestion, due at once.</summary>
    /// <remarks>
    /// <b>One row per line.</b> A waiting row about the same line is replaced, and the new row
    /// starts with no attempts. At <see cref="MaxItems"/> waiting rows the oldest ones are dropped.
    /// </remarks>
    public void Enqueue(PendingSuggestion suggestion)
    {
        if (suggestion == null) throw new ArgumentNullException(nameof(suggestion));
        lock (_gate)
        {
            EnsureLoadedLocked();
            var now = _clock();
            // Same-line rows go before the add, so at most one row per line ever waits.
            _items.RemoveAll(i => i.SameLine(suggestion));
            // A replacing row keeps a caller-supplied creation time but is due now with its
            // attempts and error cleared.
            _items.Add(suggestion with
            {
                CreatedAt = suggestion.CreatedAt == default ? now : suggestion.CreatedAt,
                NextAttemptAt = now,
                Attempts = 0,
                LastError = "",
            });
            // Trimming after the add drops from the front, so the row just added is never the one
            // that goes.
            TrimToCapLocked();
            PersistLocked();
        }
    }

    /// <summary>Enforce <see cref="MaxItems"/> by dropping the oldest waiting rows.</summary>
    private void TrimToCapLocked()
    {
        // E.g. 203 rows gives over = 3, removing the three rows at the list head.
        var over = _items.Count - MaxItems;
        if (over <= 0) return;
        // Rows are appended in arrival order, so the list head holds the oldest waiting ones.
        _items.RemoveRange(0, over);
        Logger.Log.Warn($"The fix send queue is full ({MaxItems}); the {over} oldest waiting suggestion(s) were dropped.");
    }

    /// <summary>Waiting suggestions whose time has come, oldest first. Rows older than
    /// <see cref="MaxAge"/> are dropped first.</summary>
    public IReadOnlyList<PendingSuggestion> Due()
    {
        lock (_gate)
        {
            EnsureLoadedLocked();
            var now = _clock();
            // Age is measured from CreatedAt, not from the last try, so retries never extend a
            // row's life.
            if (_items.RemoveAll(i => now - i.CreatedAt > MaxAge) > 0)
            {
                Logger.Log.Info("Fix suggestions older than 30 days were dropped from the send queue.");
                PersistLocked();
            }
            // The result is a copy; callers may keep it while the queue changes.
            return _items.Where(i => i.NextAttemptAt <= now).OrderBy(i => i.CreatedAt).ToList();
        }
    }

    /// <summary>When the next waiting suggestion becomes deliverable — null when there is nothing
    /// waiting.</summary>
    public DateTimeOffset? NextDue()
    {
        lock (_gate)
        {
            EnsureLoadedLocked();
            // The earliest NextAttemptAt may already be past, meaning work is due now.
            return _items.Count == 0 ? (DateTimeOffset?)null : _items.Min(i => i.NextAttemptAt);
        }
    }

    /// <summary>Delivery succeeded — the row is done for good.</summary>
    public void Complete(string id) => Remove(id);

    /// <summary>The player withdrew this line. Removes its waiting row; false when there was none.</summary>
    public bool Withdraw(string game, string lang, string enText)
    {
        // A probe row carries only the fields SameLine compares.
        var probe = new PendingSuggestion { Game = game ?? "", Lang = lang ?? "", EnText = enText ?? "" };
        lock (_gate)
        {
            EnsureLoadedLocked();
            if (_items.RemoveAll(i => i.SameLine(probe)) == 0) return false;
            PersistLocked();
            return true;
        }
    }

    /// <summary>How many suggestions still wait for a game and language.</summary>
    public int CountFor(string game, string lang)
    {
        lock (_gate)
        {
            EnsureLoadedLocked();
            // Game and language compare ignoring case, matching SameLine.
            return _items.Count(i => string.Equals(i.Game, game, StringComparison.OrdinalIgnoreCase)
                                     && string.Equals(i.Lang, lang, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>The server's answer is final for this row, so the row is removed and the reason
    /// logged.</summary>
    public void Drop(string id, string reason)
    {
        // Nothing is logged when the id was already gone.
        if (Remove(id)) Logger.Log.Warn("A fix suggestion was not accepted by the server and was dropped: " + reason);
    }

    /// <summary>A try failed: the row stays, pushed onto its back-off, or onto
    /// <paramref name="notBefore"/> when that is longer, with the error kept.
    /// Returns the moment of the next try, or now when the row is gone.</summary>
    public DateTimeOffset Retry(string id, string error, TimeSpan? notBefore = null)
    {
        lock (_gate)
        {
            EnsureLoadedLocked();
            var now = _clock();
            var i = _items.FindIndex(p => p.Id == id);
            // An unknown id, already completed or dropped, changes nothing.
            if (i < 0) return now;
            var item = _items[i];
            var attempts = item.Attempts + 1;
            var wait = Backoff(attempts);
            // A server-given wait only lengthens the back-off, never shortens it.
            if (notBefore is { } floor && floor > wait) wait = floor;
            var next = now + wait;
            _items[i] = item with { Attempts = attempts, NextAttemptAt = next, LastError = error ?? "" };
            PersistLocked();
            return next;
        }
    }

    /// <summary>Push every row due before <paramref name="time"/> out to that moment.</summary>
    public void DeferAll(DateTimeOffset time)
    {
        lock (_gate)
        {
            EnsureLoadedLocked();
            var changed = false;
            for (var i = 0; i < _items.Count; i++)
            {
                // Rows already due at or after the given time keep their later moment.
                if (_items[i].NextAttemptAt >= time) continue;
                _items[i] = _items[i] with { NextAttemptAt = time };
                changed = true;
            }
            if (changed) PersistLocked();
        }
    }

    /// <summary>
    /// Takes the same lock its public callers may already hold; the C# lock is re-entrant.
    /// </summary>
    private bool Remove(string id)
    {
        lock (_gate)
        {
            EnsureLoadedLocked();
            if (_items.RemoveAll(i => i.Id == id) == 0) return false;
            PersistLocked();
            return true;
        }
    }

    private void EnsureLoadedLocked()
    {
        if (_loaded) return;
        // Read leaves the list empty on a missing or corrupt file; only Unreadable stops the load.
        var loaded = Read(_path, out var state);
        // A file that could not be read is not a file that held nothing: try again on the next
        // access, and never write over it meanwhile.
        if (state == LayerFileState.Unreadable) return;
        // Rows queued in memory before the file was loaded replace their same-id or same-line
        // rows from disk.
        var merged = _items.Count > 0;
        // Rows added before the file loaded win over disk rows with the same id or line.
        foreach (var pending in _items)
        {
            // Loaded rows come first and in-memory rows after, keeping them newest for the cap
            // trim.
            loaded.RemoveAll(d => d.Id == pending.Id || d.SameLine(pending));
            loaded.Add(pending);
        }
        _items = loaded;
        TrimToCapLocked();
        _loaded = true;
        // A corrupt file is rewritten with what could be salvaged; a merge is written so disk
        // matches memory.
        if (merged || state == LayerFileState.Corrupt) PersistLocked();
    }

    private void PersistLocked()
    {
        // Before a successful load nothing is written, so an unreadable file is never overwritten
        // by a partial queue.
        if (!_loaded) return;
        try
        {
            // The whole queue is rewritten each time through an atomic replace.
            AtomicFile.WriteAllBytes(_path, LayerFiles.Build(w =>
            {
                w.WriteNumber("schema", 1);
                w.WriteStartArray("items");
                foreach (var i in _items)
                {
                    w.WriteStartObject();
                    w.WriteString("id", i.Id);
                    w.WriteString("game", i.Game);
                    w.WriteString("lang", i.Lang);
                    w.WriteString("enText", i.EnText);
                    w.WriteString("currentText", i.CurrentText);
                    w.WriteString("suggestedText", i.SuggestedText);
                    // Optional fields are left out when empty; Read gets back empty strings for
                    // them.
                    if (i.Speaker.Length > 0) w.WriteString("speaker", i.Speaker);
                    if (i.ContextPrev.Length > 0) w.WriteString("contextPrev", i.ContextPrev);
                    if (i.Note.Length > 0) w.WriteString("note", i.Note);
                    w.WriteString("createdAt", Iso(i.CreatedAt));
                    w.WriteNumber("attempts", i.Attempts);
                    w.WriteString("nextAttemptAt", Iso(i.NextAttemptAt));
                    if (i.LastError.Length > 0) w.WriteString("lastError", i.LastError);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }));
        }
        // A full disk or a locked file must cost the player a save, never the client.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Log.Warn("Could not save the fix send queue: " + ex.Message);
        }
    }

    /// <summary>Every well-formed suggestion already on disk. Malformed rows are skipped, one bad
    /// entry never costing its neighbours.</summary>
    private static List<PendingSuggestion> Read(string path, out LayerFileState state)
    {
        var list = new List<PendingSuggestion>();
        if (!LayerFiles.TryParse(path, out var doc, out state)) return list;
        using (doc)
            foreach (var i in LayerFiles.Items(doc.RootElement, "items"))
            {
                var en = LayerFiles.Str(i, "enText");
                var suggested = LayerFiles.Str(i, "suggestedText");
                var game = LayerFiles.Str(i, "game");
                var lang = LayerFiles.Str(i, "lang");
                // Rows lacking any of the four identifying fields are skipped.
                if (en.Length == 0 || suggested.Length == 0 || game.Length == 0 || lang.Length == 0) continue;
                var created = CommunityEntry.ParseTime(LayerFiles.Str(i, "createdAt"));
                // A row needs a parseable creation time, since age and order depend on it.
                if (created == null) continue;
                var id = LayerFiles.Str(i, "id");
                list.Add(new PendingSuggestion
                {
                    Id = id.Length > 0 ? id : Guid.NewGuid().ToString("N"),
                    Game = game,
                    Lang = lang,
                    EnText = en,
                    CurrentText = LayerFiles.Str(i, "currentText"),
                    SuggestedText = suggested,
                    Speaker = LayerFiles.Str(i, "speaker"),
                    ContextPrev = LayerFiles.Str(i, "contextPrev"),
                    Note = LayerFiles.Str(i, "note"),
                    CreatedAt = created.Value,
                    Attempts = Math.Max(0, LayerFiles.Int(i, "attempts")),
                    NextAttemptAt = CommunityEntry.ParseTime(LayerFiles.Str(i, "nextAttemptAt")) ?? created.Value,
                    LastError = LayerFiles.Str(i, "lastError"),
                });
            }
        return list;
    }

    /// <summary>
    /// Round-trip "o" format in UTC, which ParseTime reads back unchanged.
    /// </summary>
    private static string Iso(DateTimeOffset t) => t.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
}
