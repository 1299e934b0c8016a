using System.Globalization;
namespace GI_Subtitles.Services.Hints;
/// <summary>
/// Counts what the hints did in one session, for a single log line.
/// </summary>
public sealed class HintTally
{
    /// <summary>Inside this much after an echo, an undo counts as undoing it.</summary>
    public const int UndoneWithinMs = 10_000;
    /// <summary>Inside this much after a keyboard-shown tip, a keyboard hide makes an eye-catcher a third use.</summary>
    public const int TipKeyWithinMs = 60_000;

    /// <summary>
    /// _undone and _tipKeyUsed are not in IsEmpty, so a tally holding only those still reads as
    /// empty.
    /// </summary>
    private int _welcome;
    private int _asked;
    private int _pinned;
    private int _echoHidden;
    private int _echoBack;
    private int _echoStopped;
    private int _undone;
    private int _tipKeyUsed;
    private int _left;
    private int _top;
    private int _none;
    private int _stripOpened;
    private int _hidden;
    private int _never;
    private readonly SortedDictionary<string, int> _tips = new(StringComparer.Ordinal);

    /// <summary>Whether nothing has been counted yet.</summary>
    public bool IsEmpty => _welcome + _asked + _pinned + _echoHidden + _echoBack + _echoStopped + _left + _top + _none + _stripOpened + _hidden + _never + _tips.Count == 0;

    /// <summary>Counts a hint that opened, and where.</summary>
    public void Shown(HintShowing what, HintEntry? entry, HintPlace place)
    {
        // Every opening counts once toward a place; anything but Top counts as left.
        if (place == HintPlace.Top) _top++;
        else _left++;
        switch (what)
        {
            case HintShowing.WelcomeSheet:
                _welcome++;
                break;
            case HintShowing.AskedSheet:
                _asked++;
                break;
            case HintShowing.PinnedSheet:
                _pinned++;
                break;
            case HintShowing.Echo:
                // Echoes are told apart by instance, so an entry equal in value to a catalog echo
                // but not the same object is counted under no echo.
                if (ReferenceEquals(entry, HintCatalog.EchoSubtitlesHidden)) _echoHidden++;
                else if (ReferenceEquals(entry, HintCatalog.EchoSubtitlesBack)) _echoBack++;
                else if (ReferenceEquals(entry, HintCatalog.EchoStopped)) _echoStopped++;
                break;
            case HintShowing.Tip:
                // Tips are keyed by id, so the same tip shown three times reads as "id 3" in the
                // line.
                if (entry is not null) _tips[entry.Id] = _tips.GetValueOrDefault(entry.Id) + 1;
                break;
        }
    }

    /// <summary>Counts a hint that found no place to open.</summary>
    public void NoPlace() => _none++;
    /// <summary>Counts an echo that was undone.</summary>
    public void Undone() => _undone++;
    /// <summary>Counts a tip's key used soon after it showed.</summary>
    public void TipKeyUsed() => _tipKeyUsed++;
    /// <summary>Counts the strip being opened.</summary>
    public void StripOpened() => _stripOpened++;
    /// <summary>Counts a hint being hidden.</summary>
    public void Hidden() => _hidden++;
    /// <summary>Counts a never-again click.</summary>
    public void NeverAgain() => _never++;

    /// <summary>The session's counts as one line.</summary>
    public string Describe(bool pinned)
    {
        // The tip list and its key-use count appear only when at least one tip opened; otherwise
        // the tips part is just the total, 0.
        var tips = _tips.Count != 0
            ? " (" + string.Join(", ", _tips.Select(t => t.Key + " " + t.Value.ToString(CultureInfo.InvariantCulture)))
                + string.Create(CultureInfo.InvariantCulture, $", key used within {TipKeyWithinMs / 1000} s: {_tipKeyUsed})")
            : "";
        // Invariant culture keeps the numbers in the log line the same whatever the machine's
        // locale.
        return string.Create(CultureInfo.InvariantCulture,
            $"Hints: sheet {_welcome + _asked + _pinned} (welcome {_welcome}, asked {_asked}, pinned {_pinned}), pinned {(pinned ? "yes" : "no")}; "
            + $"echoes {_echoHidden + _echoBack + _echoStopped} (hidden {_echoHidden}, back {_echoBack}, stopped {_echoStopped}, undone {_undone}); "
            + $"tips {_tips.Values.Sum()}{tips}; place left {_left}, top {_top}, none {_none}; "
            + $"strip opened {_stripOpened}, hidden {_hidden}, never-again {_never}");
    }
}
