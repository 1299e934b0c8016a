using System.Collections.Generic;

namespace GI_Subtitles.Services.Capture;

/// <summary>The final state of one overlay read, as <see cref="OverlayReadResult"/> reports it.</summary>
public enum OverlayReadState
{
    /// <summary>The strip looked clear for the frames asked: what lies under the band is read.</summary>
    Read,
    /// <summary>The restarts ran out with the band still in the capture.</summary>
    Rejected,
    /// <summary>The restarts ran out with nothing read under the band.</summary>
    Unread,
    /// <summary>The total budget was spent.</summary>
    OutOfTime,
}

/// <summary>The budget and the gates: how long overlay mode waits for its replacement band.</summary>
public sealed class OverlayReadLimits
{
    /// <summary>Per band attempt: how long to wait after the paint.</summary>
    public int StepMs { get; init; } = 1000;

    /// <summary>The total budget across every retry of one overlay read.</summary>
    public int TotalMs { get; init; } = 3000;

    /// <summary>Consecutive qualifying frames the band must match before the reader reads it.</summary>
    public int CleanFrames { get; init; } = 3;

    /// <summary>Restarts after a rejection or an unread window before the budget gives out.</summary>
    public int MaxRestarts { get; init; } = 2;
}

/// <summary>
/// What one overlay read established: its final state, why, how many restarts it took,
/// how long it ran, and the frames involved.
/// </summary>
public sealed record OverlayReadResult(
    OverlayReadState State,
    string Reason,
    int Restarts,
    long ElapsedMs,
    long SwitchFrame,
    IReadOnlyList<long> VerdictFrames);
