using GI_Subtitles.Services.Games;
using OpenCvSharp;
using Size = System.Drawing.Size;

namespace GI_Subtitles.Services.Stamina;

public enum StaminaSampleOutcome
{
    /// <summary>The number and its place were both found: the one stamina is shown next to.</summary>
    Read,
    /// <summary>No icon was found, or none had a number beside it that could be cut.</summary>
    NoIcon,

    /// <summary>
    /// An icon and a number matched, but the number did not read, did not parse, or read as a number
    /// that could not be this game's. No reading is kept.
    /// </summary>
    Refused,
    /// <summary>The reader was still busy with an earlier frame.</summary>
    ReaderBusy,
}

/// <summary>
/// The outcome of settling one screen - what the capture loop reads once per frame.
/// </summary>
/// <param name="Line">Where the number was cut from; also where a saved sample is cropped.</param>
/// <param name="Text">What the recogniser read.</param>
/// <param name="Reused">Whether the result was carried over from an identical line instead of being
/// recognised again.</param>
public readonly record struct StaminaSample(StaminaSampleOutcome Outcome, int Value, double IconScore,
                                            float TextScore, OpenCvSharp.Rect Line, string? Text,
                                            bool Reused)
{
    /// <summary>Whether the result came from a place remembered from an earlier reading.</summary>
    public bool KnownPlace { get; init; }
}

/// <summary>
/// Reads the stamina number from one strip of a captured screen - by matching the line's icon and
/// reading the digits right after it - and remembers its places, so the live loop does not
/// re-search the whole screen every tick.
/// <para/>
/// One instance per running capture: <see cref="Read"/> runs on the loop thread and touches only
/// this.
/// </summary>
public sealed class StaminaScreenReader : IDisposable
{
    /// <summary>
    /// How many places are kept per client size, most recent first.
    /// </summary>
    private const int MaxPlaces = 4;

    /// <summary>
    /// How much two crops of the same place may differ, per channel value, and still count as the
    /// same picture.
    /// </summary>
    private const double SamePictureTolerance = 12;

    /// <summary>
    /// How many client sizes keep places; past this, all are dropped and learned again.
    /// </summary>
    private const int MaxWindowSizes = 4;

    /// <summary>
    /// Per-game limits the parser checks a number against.
    /// </summary>
    private readonly GameStamina _stamina;
    private readonly GameStaminaScreen _spec;
    private readonly StaminaLocator _locator;
    /// <summary>
    /// Owned copy of the last accepted line, compared against each new cut to skip recognising an
    /// unchanged picture.
    /// </summary>
    private Mat? _lastLine;
    private StaminaSample _lastResult;

    /// <summary>
    /// Places are keyed by client size, because a place found at one window size does not carry
    /// over to another.
    /// </summary>
    private readonly Dictionary<Size, List<StaminaAnchor>> _places = new();
    /// <summary>
    /// Lines refused at known places this frame, kept so the full search below does not recognise
    /// them a second time.
    /// </summary>
    private readonly List<(Rect Rect, string Text, float Score)> _refused = new();

    public StaminaScreenReader(GameStamina stamina, GameStaminaScreen spec, StaminaLocator locator)
    {
        _stamina = stamina ?? throw new ArgumentNullException(nameof(stamina));
        _spec = spec ?? throw new ArgumentNullException(nameof(spec));
        _locator = locator ?? throw new ArgumentNullException(nameof(locator));
    }

    /// <summary>The reader for a game's stamina line, or <see langword="null"/> when it has none.</summary>
    public static StaminaScreenReader? ForGame(GameManifest game)
    {
        if (game?.Stamina is null || game.Desktop?.StaminaScreen is null) return null;
        return StaminaLocator.ForSpec(game.Desktop.StaminaScreen) is { } locator
            ? new StaminaScreenReader(game.Stamina, game.Desktop.StaminaScreen, locator)
            : null;
    }

    /// <summary>
    /// Reads the stamina number from a strip. Tries the places it has found before - a couple of
    /// matches and a recognition, not a scan of the screen - and only searches when there is none or
    /// none seat.
    /// </summary>
    public StaminaSample Read(Mat strip, Size client, StaminaLineReader read)
    {
        if (read is null) throw new ArgumentNullException(nameof(read));

        // Known places go first; any outcome there, including busy, ends the frame without a
        // screen search.
        if (TryKnownPlaces(strip, client, read, out var known)) return known;

        // At most three icon candidates are tried, best first, so one false match cannot hide the
        // real line.
        var anchors = _locator.FindIcons(strip, client, 3);
        if (anchors.Count == 0)
            return Forget(new StaminaSample(StaminaSampleOutcome.NoIcon, 0, 0, 0, default, null, false));

        // Starts as a miss carrying the best icon score; it becomes Refused only once a candidate
        // actually had a number cut.
        StaminaSample numberless = new StaminaSample(StaminaSampleOutcome.NoIcon, 0, anchors[0].Score, 0, default, null, false);
        foreach (var candidate in anchors)
        {
            // An icon with no room for a number beside it is skipped, not refused.
            if (!_locator.TryCutNumber(strip, candidate, out var box)) continue;
            using var line = new Mat(strip, box);

            // The unchanged picture returns the earlier result with this frame's box and score; no
            // place is re-remembered, since it was already kept.
            if (SameAsLast(line))
            {
                return _lastResult with { Reused = true, Line = box, IconScore = candidate.Score };
            }

            string text;
            float score;
            // The box is matched exactly; a refusal at a known place reuses its text and score
            // instead of recognising again.
            var refusedAt = _refused.FindIndex(r => r.Rect == box);
            if (refusedAt >= 0) (box, text, score) = _refused[refusedAt];
            else if (!read(line, out text, out score))
                return new StaminaSample(StaminaSampleOutcome.ReaderBusy, 0,
                    candidate.Score, 0, box, null, false);
            // Both a confident recogniser score and a value this game allows are needed; either
            // failing leaves the candidate refused.
            if (score >= _spec.MinTextScore
                && StaminaTextParser.TryParse(text, _stamina, out int value))
            {
                // Only a full read teaches a place; refusals and busy frames never do.
                RememberPlace(client, candidate);
                return Remember(line, new StaminaSample(StaminaSampleOutcome.Read, value,
                    candidate.Score, score, box, text, false));
            }

            // The last refused candidate wins, so the returned sample shows the final text that
            // was tried.
            numberless = new StaminaSample(StaminaSampleOutcome.Refused, 0,
                candidate.Score, score, box, text, false);
        }
        // Forgetting keeps a refused or missed frame from later being reused as the last good
        // reading.
        return Forget(numberless);
    }

    /// <summary>
    /// Proves an icon at a place the reader has accepted before, without finding one anywhere new.
    /// Lines read there but refused are kept, so the search that follows does not read them again.
    /// </summary>
    private bool TryKnownPlaces(Mat strip, Size client, StaminaLineReader read, out StaminaSample sample)
    {
        sample = default;
        // Cleared each frame, so refusals never carry over to a frame whose picture may differ.
        _refused.Clear();
        if (!_places.TryGetValue(client, out var cache)) return false;

        foreach (var seed in cache)
        {
            // A seed is only reused if the icon is still confirmed at it; otherwise the next
            // remembered place is tried.
            if (!_locator.TryConfirmAt(strip, client, seed, out var anchor)) continue;
            if (!_locator.TryCutNumber(strip, anchor, out var box)) continue;

            using var line = new Mat(strip, box);

            if (SameAsLast(line))
            {
                sample = _lastResult with
                {
                    Reused = true, Line = box, IconScore = anchor.Score, KnownPlace = true,
                };
                return true;
            }

            // Busy counts as handled: returning true stops the search, which would only hit the
            // same busy reader.
            if (!read(line, out var text, out var score))
            {
                sample = new StaminaSample(StaminaSampleOutcome.ReaderBusy, 0,
                    anchor.Score, 0, box, null, false) { KnownPlace = true };
                return true;
            }

            if (score >= _spec.MinTextScore
                && StaminaTextParser.TryParse(text, _stamina, out int value))
            {
                sample = Remember(line, new StaminaSample(StaminaSampleOutcome.Read, value,
                    anchor.Score, score, box, text, false) { KnownPlace = true });
                return true;
            }

            // A refusal here does not end the frame; the full search still runs, skipping this
            // box.
            _refused.Add((box, text, score));
        }
        return false;
    }

    /// <summary>
    /// Keeps a place the reader has accepted, newest first, capped at <see cref="MaxWindowSizes"/>
    /// client sizes. A place overlapping the new one is replaced by it.
    /// </summary>
    private void RememberPlace(Size client, StaminaAnchor anchor)
    {
        if (!_places.TryGetValue(client, out var places))
        {
            // Past the size cap every size is dropped at once, not just the oldest, and places are
            // learned again.
            if (_places.Count >= MaxWindowSizes) _places.Clear();
            _places[client] = places = new List<StaminaAnchor>();
        }
        // Any overlap, even one pixel, replaces the old place, so a slightly shifted icon does not
        // crowd the list with near-copies.
        places.RemoveAll(p => (p.Icon & anchor.Icon).Width > 0
                              && (p.Icon & anchor.Icon).Height > 0);
        places.Insert(0, anchor);
        // Newest first, so the oldest place falls off past MaxPlaces.
        if (places.Count > MaxPlaces) places.RemoveAt(places.Count - 1);
    }

    /// <summary>Whether the line is of the same frame as the one just read, so its result can be
    /// reused without recognising it again.</summary>
    private bool SameAsLast(Mat line)
    {
        // A different size or pixel type can never be the same picture, and Absdiff needs both to
        // match.
        if (_lastLine is null || _lastLine.Size() != line.Size()
            || _lastLine.Type() != line.Type()) return false;
        using var diff = new Mat();
        Cv2.Absdiff(line, _lastLine, diff);
        // One channel, so MinMaxLoc sees every channel value and the largest single-channel
        // difference decides.
        using var flat = diff.Reshape(1);
        Cv2.MinMaxLoc(flat, out _, out double max);
        return max <= SamePictureTolerance;
    }

    private StaminaSample Remember(Mat line, StaminaSample result)
    {
        _lastLine?.Dispose();
        // Cloned because the line is a view into the strip, which the caller owns and may reuse.
        _lastLine = line.Clone();
        _lastResult = result;
        return result;
    }

    /// <summary>
    /// Drops the last line, so a result that did not read a number never hands out the last good
    /// reading for the next frame.
    /// </summary>
    private StaminaSample Forget(StaminaSample result)
    {
        _lastLine?.Dispose();
        _lastLine = null;
        return result;
    }

    public void Dispose()
    {
        _lastLine?.Dispose();
        _lastLine = null;
        _locator.Dispose();
    }
}
