/*
 * Builds the poll timing used by the guess service, without side effects. Resolve merges user
 * pins, optional server intervals and built-in defaults, clamping each value to its own cap pair.
 * RetryAfter maps a count of consecutive failures onto the retry list: with the defaults, 0 or 1
 * failures give 15 minutes, 2 gives 1 hour, and 5 gives 4 hours. Equals and GetHashCode compare
 * retry steps by content rather than by list reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GI_Subtitles.Services.Guess;

/// <summary>
/// GuessService's poll cadence, pure: defaults, the caps that clamp user pins
/// and server-supplied intervals, and the retry back-off list.</summary>
public sealed record GuessPollSchedule(TimeSpan FirstDelay, TimeSpan Interval,
    TimeSpan IdleInterval, TimeSpan NoSessionRecheck,
    IReadOnlyList<TimeSpan> Retry, TimeSpan GateRetry)
{
    public static readonly TimeSpan MinFirstDelay = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan MaxFirstDelay = TimeSpan.FromHours(1);
    /// <summary>
    /// Active and idle intervals share this floor, but idle gets the higher ceiling,
    /// MaxIdleInterval.
    /// </summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan MaxInterval = TimeSpan.FromHours(24);
    public static readonly TimeSpan MaxIdleInterval = TimeSpan.FromHours(48);
    public static readonly TimeSpan MinNoSessionRecheck = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan MaxNoSessionRecheck = TimeSpan.FromHours(4);
    public static readonly TimeSpan MinRetry = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan MaxRetry = TimeSpan.FromHours(24);
    public static readonly TimeSpan MinGateRetry = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan MaxGateRetry = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Pinned retry lists are cut to their first eight entries, while the defaults hold three.
    /// </summary>
    public const int MaxRetrySteps = 8;

    public static readonly GuessPollSchedule Default = new(
        FirstDelay: TimeSpan.FromMinutes(2),
        Interval: TimeSpan.FromHours(4),
        IdleInterval: TimeSpan.FromHours(12),
        NoSessionRecheck: TimeSpan.FromMinutes(15),
        Retry: [TimeSpan.FromMinutes(15), TimeSpan.FromHours(1), TimeSpan.FromHours(4)],
        GateRetry: TimeSpan.FromSeconds(60));

    /// <summary>Pins win over the server's intervals, which win over the
    /// defaults; every result is clamped to its caps.</summary>
    public static GuessPollSchedule Resolve(GuessPollPins pins,
        TimeSpan? serverInterval, TimeSpan? serverIdle)
    {
        // Null pins act as no pins, so every field falls back to the server value or the default.
        pins = pins ?? GuessPollPins.None;
        var schedule = Default;
        // A null or empty pinned list keeps the default steps; a pinned [0, 30, 2000] minutes
        // becomes [1 minute, 30 minutes, 24 hours], keeping its order.
        var retry = pins.RetryMinutes is { Count: > 0 } pinned
            ? (IReadOnlyList<TimeSpan>)pinned.Take(MaxRetrySteps)
                .Select(m => Clamp(TimeSpan.FromMinutes(m), MinRetry, MaxRetry)).ToArray()
            : schedule.Retry;
        // A pinned 5 seconds rises to 10 seconds, and a pinned 2 hours drops to 1 hour.
        var firstDelay = Clamp(Seconds(pins.FirstDelaySeconds) ?? schedule.FirstDelay, MinFirstDelay, MaxFirstDelay);
        TimeSpan? idle = Minutes(pins.IdlePollMinutes);
        // The server interval counts only when no minutes are pinned; a pinned or server value of
        // 10 minutes still ends up as 15.
        var interval = Clamp(Minutes(pins.PollMinutes) ?? serverInterval
            ?? schedule.Interval, MinInterval, MaxInterval);
        // Idle and active intervals are clamped separately, so idle can come out shorter than the
        // active interval.
        var idleInterval = Clamp(idle ?? serverIdle
            ?? schedule.IdleInterval, MinInterval, MaxIdleInterval);
        var noSessionRecheck = Clamp(
            Minutes(pins.NoSessionRecheckMinutes) ?? schedule.NoSessionRecheck, MinNoSessionRecheck, MaxNoSessionRecheck);
        var gateRetry = Clamp(Seconds(pins.GateRetrySeconds) ?? schedule.GateRetry, MinGateRetry, MaxGateRetry);
        return new GuessPollSchedule(firstDelay, interval, idleInterval,
            noSessionRecheck, retry, gateRetry);
    }

    /// <summary>Exponential backoff after consecutive non-terminal round
    /// attempts: the retry list walked, last entry repeated.</summary>
    public TimeSpan RetryAfter(int failures) =>
        Retry[Math.Clamp(failures - 1, 0, Retry.Count - 1)];

    /// <summary>Compares the retry steps by value, not the list instance.</summary>
    public bool Equals(GuessPollSchedule? other) =>
        other is not null && FirstDelay == other.FirstDelay && Interval == other.Interval
        && IdleInterval == other.IdleInterval && NoSessionRecheck == other.NoSessionRecheck
        && GateRetry == other.GateRetry && Retry.SequenceEqual(other.Retry);

    /// <summary>
    /// Hashing only the retry count stays consistent with Equals, because equal sequences always
    /// have equal counts.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(FirstDelay, Interval, IdleInterval, NoSessionRecheck, GateRetry, Retry.Count);

    private static TimeSpan? Seconds(int? s) => s is { } v ? TimeSpan.FromSeconds(v) : null;

    private static TimeSpan? Minutes(int? m) => m is { } v ? TimeSpan.FromMinutes(v) : null;

    /// <summary>
    /// Assumes min is not above max, which holds for every cap pair declared above.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan v, TimeSpan min, TimeSpan max) =>
        v < min ? min : v > max ? max : v;
}
