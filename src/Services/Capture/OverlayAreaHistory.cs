using System;
using System.Collections.Generic;
using System.Drawing;

namespace GI_Subtitles.Services.Capture;

/// <summary>
/// The overlay areas seen in this tick and in the tick before it, so that areas that
/// have just disappeared are still painted over while they stay fresh.
/// </summary>
public sealed class OverlayAreaHistory
{
    private readonly int _freshMs;

    // Two lists allocated once and swapped, not built per tick.
    private List<Rectangle> _thisTick = new();
    private List<Rectangle> _lastTick = new();
    /// <summary>
    /// long.MinValue means no stamp; Fresh tests it before subtracting, so that never overflows.
    /// </summary>
    private long _thisTickAt = long.MinValue;
    private long _lastTickAt = long.MinValue;

    /// <summary>
    /// <paramref name="freshMs"/> is how long a tick's areas stay worth painting over.
    /// Negative values count as zero.
    /// </summary>
    public OverlayAreaHistory(int freshMs)
    {
        // With freshMs 500 and a tick at 1000, its areas are fresh for atMs 1000 to 1500.
        _freshMs = Math.Max(0, freshMs);
    }

    /// <summary>
    /// Moves this tick's areas into the previous tick and starts an empty one.
    /// </summary>
    public void NextTick()
    {
        (_thisTick, _lastTick) = (_lastTick, _thisTick);
        // Swap before clearing: this tick's areas become the last tick, and the old last tick's
        // areas are dropped.
        _lastTickAt = _thisTickAt;
        _thisTick.Clear();
        _thisTickAt = long.MinValue;
    }

    /// <summary>
    /// Returns what was remembered before this call, then adds <paramref name="now"/>
    /// to this tick's areas.
    /// </summary>
    public IReadOnlyList<Rectangle> Observe(IReadOnlyList<Rectangle> now, long atMs)
    {
        // Taken before adding now, so the result excludes it; this tick joins without a freshness
        // test.
        var recent = Join(Fresh(_lastTickAt, atMs) ? _lastTick : null, _thisTick);
        // Stamped even for null now, so Recent then counts this tick fresh.
        _thisTickAt = atMs;
        if (now != null)
            foreach (var area in now)
                if (!_thisTick.Contains(area))
                    _thisTick.Add(area);
        return recent;
    }

    /// <summary>What is still worth painting over at <paramref name="atMs"/>.</summary>
    public IReadOnlyList<Rectangle> Recent(long atMs) =>
        Join(Fresh(_lastTickAt, atMs) ? _lastTick : null,
            Fresh(_thisTickAt, atMs) ? _thisTick : null);

    /// <summary>
    /// <paramref name="now"/> with what is still fresh added where it is not already
    /// there.
    /// </summary>
    public IReadOnlyList<Rectangle> WithRecent(IReadOnlyList<Rectangle> now, long atMs)
    {
        var recent = Recent(atMs);
        // Returns now itself, not a copy, when nothing is fresh; null becomes an empty array.
        if (recent.Count == 0)
            return now ?? Array.Empty<Rectangle>();
        var joined = new List<Rectangle>((now?.Count ?? 0) + recent.Count);
        if (now != null) joined.AddRange(now);
        foreach (var area in recent)
            if (!joined.Contains(area))
                joined.Add(area);
        return joined;
    }

    /// <summary>
    /// Equal timestamps are fresh. A time before the tick is not fresh.
    /// </summary>
    private bool Fresh(long tickAt, long atMs) =>
        tickAt != long.MinValue && atMs >= tickAt && atMs - tickAt <= _freshMs;

    private static IReadOnlyList<Rectangle> Join(List<Rectangle> first, List<Rectangle> second)
    {
        var count = (first?.Count ?? 0) + (second?.Count ?? 0);
        if (count == 0)
            return Array.Empty<Rectangle>();
        var joined = new List<Rectangle>(count);
        if (first != null) joined.AddRange(first);
        if (second != null) joined.AddRange(second);
        return joined;
    }
}
