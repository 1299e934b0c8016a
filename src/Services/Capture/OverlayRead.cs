namespace GI_Subtitles.Services.Capture;

/// <summary>
/// Overlay mode's read of the game's next line under its own band. After each paint the band gets
/// <see cref="OverlayReadLimits.StepMs"/> to settle; then the strip must look clear of it for
/// <see cref="OverlayReadLimits.CleanFrames"/> frames in a row before what lies under it is taken.
/// A look that still sees the band, or a step that passes with nothing read, restarts the wait, at
/// most <see cref="OverlayReadLimits.MaxRestarts"/> times and within <see cref="OverlayReadLimits.TotalMs"/>.
/// </summary>
public sealed class OverlayRead(OverlayReadLimits limits)
{
    private long _paintedAt, _stepAt, _switchFrame;
    private int _clean, _restarts;
    private List<long> _verdicts = new();

    /// <summary>True from a paint until its read ends; only then are looks taken.</summary>
    public bool Pending { get; private set; }

    /// <summary>A new band went up at <paramref name="frame"/>: a read starts over.</summary>
    public void Painted(long frame, long nowMs)
    {
        Pending = true;
        _paintedAt = _stepAt = nowMs;
        _switchFrame = frame;
        _clean = _restarts = 0;
        _verdicts = new();
    }

    /// <summary>One look at the strip while <see cref="Pending"/>; null until the read ends.</summary>
    public OverlayReadResult? Look(StripLook look, long nowMs)
    {
        long elapsed = nowMs - _paintedAt, inStep = nowMs - _stepAt;
        if (elapsed > limits.TotalMs)
            return End(OverlayReadState.OutOfTime, "the budget was spent", elapsed);
        // Frames taken while the paint settles may still hold the band before it.
        if (inStep < limits.StepMs)
            return null;
        _verdicts.Add(look.Frame);
        if (look.Sight == StripSight.Clear)
            return ++_clean >= limits.CleanFrames ? End(OverlayReadState.Read, "the strip was clear", elapsed) : null;
        _clean = 0;
        if (look.Sight == StripSight.Empty && inStep < 2L * limits.StepMs)
            return null;
        bool band = look.Sight == StripSight.Band;
        if (_restarts == limits.MaxRestarts)
            return band ? End(OverlayReadState.Rejected, "the band stayed in the capture", elapsed)
                : End(OverlayReadState.Unread, "nothing was read under the band", elapsed);
        _restarts++;
        _stepAt = nowMs;
        return null;
    }

    private OverlayReadResult End(OverlayReadState state, string reason, long elapsed)
    {
        Pending = false;
        return new OverlayReadResult(state, reason, _restarts, elapsed, _switchFrame, _verdicts);
    }
}
