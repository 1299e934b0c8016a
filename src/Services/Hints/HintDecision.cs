/*
 * Holds one hint decision: an action, what to show, an optional entry, and how many seconds it
 * lasts.
 */
namespace GI_Subtitles.Services.Hints;

public readonly record struct HintDecision(
    HintAction Action,
    HintShowing What = HintShowing.None,
    HintEntry? Entry = null,
    double Seconds = 0)
{
    public static HintDecision Keep => default;
    public static HintDecision Hide => new(HintAction.Hide, HintShowing.None, null, 0);

    public static HintDecision Show(HintShowing what, double seconds = 0) =>
        new(HintAction.Show, what, null, seconds);

    /// <summary>
    /// This overload does not take a duration; it copies the entry's own Seconds.
    /// </summary>
    public static HintDecision Show(HintShowing what, HintEntry entry) =>
        new(HintAction.Show, what, entry, entry.Seconds);
}
