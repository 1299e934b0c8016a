namespace GI_Subtitles.Services.Assist;

/// Debounced on-screen/off-screen state for a set of screens: a change takes
/// <see cref="ProbesToAgree"/> agreeing probes in a row.
public sealed class ScreenPresence
{
    /// <summary>
    /// Two probes are needed, so a single misread frame cannot flip the state.
    /// </summary>
    public const int ProbesToAgree = 2;
    private readonly bool[] _present, _last;
    private readonly int[] _run;

    public ScreenPresence(int screens)
    {
        _present = new bool[screens];
        _last = new bool[screens];
        _run = new int[screens];
    }
    public int Count => _present.Length;
    /// False until the first probe has been taken.
    public bool HasObservation { get; private set; }
    /// <summary>
    /// An out-of-range index reads as absent and does not throw.
    /// </summary>
    public bool IsPresent(int screen) => (uint)screen < (uint)_present.Length && ReadPresent(screen);

    /// <summary>
    /// A volatile read, so a thread reading presence sees values published by the probing thread.
    /// </summary>
    private bool ReadPresent(int screen) => System.Threading.Volatile.Read(in _present[screen]);

    public bool Observe(int screen, bool seen)
    {
        HasObservation = true;
        // The run counts consecutive equal observations and is capped at ProbesToAgree so it
        // cannot overflow. A changed reading restarts it at 1.
        _run[screen] = seen == _last[screen] ? Math.Min(ProbesToAgree, _run[screen] + 1) : 1;
        _last[screen] = seen;
        if (_run[screen] >= ProbesToAgree)
            System.Threading.Volatile.Write(ref _present[screen], seen);
        // Until a run reaches ProbesToAgree, the previously settled state is returned, which
        // starts as absent.
        return _present[screen];
    }

    /// Count the last observation again instead of taking a fresh probe. Only a screen already
    /// being counted repeats.
    public void Repeat(int screen)
    {
        // A screen that has never been observed has a run of 0. Repeating it would count a default
        // false as a real probe.
        if ((uint)screen < (uint)_present.Length && _run[screen] > 0)
            Observe(screen, _last[screen]);
    }
}
