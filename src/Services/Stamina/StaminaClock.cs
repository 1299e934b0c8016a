using System;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Stamina;

/// <summary>
/// Predicts energy between readings. Energy is repaid one unit at a fixed interval and never past
/// the cap, so a reading and its timestamp determine the value at any later moment without another
/// capture.
/// </summary>
public static class StaminaClock
{
    /// <summary>First tick of the reading: the moment reported, advanced by how long was left on it.</summary>
    private static DateTimeOffset FirstTick(StaminaReading r) => r.At + TimeSpan.FromSeconds(r.NextInSeconds);

    /// <summary>Energy at <paramref name="t"/>, capped; never below what was read.</summary>
    public static int ValueAt(GameStaminaPool pool, StaminaReading r, DateTimeOffset t)
    {
        // At or above the cap nothing refills, and before the first tick no unit has arrived yet,
        // so the reading stands unchanged.
        if (r.Value >= pool.Max || t < FirstTick(r))
            return r.Value;
        // The first tick adds one unit, and each full interval after it adds one more: with a 300
        // s interval, 650 s past the first tick gives 1 + 2 = 3 units.
        long ticks = 1 + (long)Math.Floor((t - FirstTick(r)).TotalSeconds / pool.RegenSeconds);
        return (int)Math.Min(pool.Max, r.Value + ticks);
    }

    /// <summary>When the energy is <paramref name="target"/>: the reading's time if it already is, null if it never will be.</summary>
    public static DateTimeOffset? ReachAt(GameStaminaPool pool, StaminaReading r, int target)
    {
        if (target <= r.Value)
            return r.At;
        if (target > pool.Max)
            return null;
        // The first unit lands at the first tick, so only the remaining units wait whole
        // intervals: needing 3 more with 300 s intervals gives first tick + 600 s.
        return FirstTick(r) + TimeSpan.FromSeconds((target - r.Value - 1) * (double)pool.RegenSeconds);
    }

    /// <summary>Instant the pool is full, or when the reading was taken if it already is.</summary>
    public static DateTimeOffset FullAt(GameStaminaPool pool, StaminaReading r) =>
        ReachAt(pool, r, pool.Max) ?? r.At;

    /// <summary>Seconds until the next unit at <paramref name="t"/>; null once capped.</summary>
    public static double? NextInAt(GameStaminaPool pool, StaminaReading r, DateTimeOffset t)
    {
        // A capped pool has no next unit, even when the reading was taken below the cap.
        if (ValueAt(pool, r, t) >= pool.Max)
            return null;
        DateTimeOffset first = FirstTick(r);
        if (t < first)
            return (first - t).TotalSeconds;
        // The phase is the time into the current interval: 650 s past the first tick with 300 s
        // intervals gives 50, so 250 s remain.
        double phase = (t - first).TotalSeconds % pool.RegenSeconds;
        return pool.RegenSeconds - phase;
    }

    /// <summary>Half an interval, for the ticks whose placement we do not know.</summary>
    public static double UnknownPhase(GameStaminaPool pool) => pool.RegenSeconds / 2.0;
}
