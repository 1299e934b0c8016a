using GI_Subtitles.Services.Detection;

namespace GI_Subtitles.Views.Shell;

/// <summary>Frame-crossing thresholds, overridable per title.</summary>
public readonly record struct SessionCheckThresholds(
    int BlackSeconds, int UnmatchedReads, int QuietSeconds)
{
    /// <summary>
    /// A threshold of zero or less turns off its kind, because Evidence tests each one for being
    /// above zero.
    /// </summary>
    public static SessionCheckThresholds From(GameRegionProfile profile) =>
        new(profile.CheckBlackSeconds, profile.CheckUnmatchedReads, profile.CheckQuietSeconds);
}

/// <summary>What about the session is worth telling the user now.</summary>
public readonly record struct SessionCheckContext(
    bool Translating, bool LocalGameWindow, bool FirstLinePending);

/// <summary>The check's state between polls.</summary>
/// <remarks>
/// <c>HitsAtRaise</c> and <c>ReadsAtRaise</c> hold the hit and text-read counts from the
/// moment the shown kind was raised; <c>Dismissed</c> is a bit set of dismissed kinds.
/// </remarks>
public readonly record struct SessionCheckState(
    SessionCheckKind Kind, int HitsAtRaise, int Dismissed, int ReadsAtRaise = 0)
{
    /// <summary>
    /// A kind's enum value is its bit position. For example, value 2 uses mask 4.
    /// </summary>
    public bool IsDismissed(SessionCheckKind kind) => (Dismissed & (1 << (int)kind)) != 0;

    /// <summary>
    /// Dismissing records the shown kind so it is not raised again, and zeroes the baselines. It
    /// does nothing when no kind is shown.
    /// </summary>
    public SessionCheckState Dismiss() => Kind == SessionCheckKind.None ? this
        : new SessionCheckState(SessionCheckKind.None, 0, Dismissed | (1 << (int)Kind));
}

/// <summary>
/// The session check's decision, kept free of the timer and the toast.
/// </summary>
public static class SessionCheckModel
{
    /// <summary>
    /// The evidence's verdict, checked in a fixed order, most telling first.
    /// </summary>
    public static SessionCheckKind Evidence(in SessionEvidenceSnapshot e,
        SessionCheckThresholds t, SessionCheckContext c)
    {
        // Nothing matched while the frame stayed black; local game window only.
        if (t.BlackSeconds > 0 && c.LocalGameWindow
            && e.MatchedReads + e.PackHits == 0 && e.BlackSeconds >= t.BlackSeconds)
            return SessionCheckKind.FullScreen;

        // A run of reads that matched nothing.
        if (t.UnmatchedReads > 0 && e.UnmatchedRun >= t.UnmatchedReads)
            return SessionCheckKind.NoMatch;

        // Only checked while the first line is still pending.
        if (t.QuietSeconds > 0 && c.FirstLinePending
            && e.InFrontSeconds >= t.QuietSeconds && e.DialogueReads + e.PackHits == 0)
            return SessionCheckKind.NoDialogue;

        return SessionCheckKind.None;
    }

    public static SessionCheckState Next(
        SessionCheckState current, in SessionEvidenceSnapshot e,
        SessionCheckThresholds t, SessionCheckContext c)
    {
        // Stopping translation resets to default, which also forgets every dismissal.
        if (!c.Translating) return default;

        // Gone once new hits arrived since the raise, or when the evidence disproves it.
        var kind = current.Kind;
        // Compared against HitsAtRaise. For example, raised at 5, the kind clears once the total
        // reaches 6.
        var hits = e.MatchedReads + e.PackHits;
        if (kind != SessionCheckKind.None
            && (hits > current.HitsAtRaise || Disproved(current, e, t, c)))
            kind = SessionCheckKind.None;

        var raised = Evidence(e, t, c);
        // Only a kind ranked above the current one replaces it, so the enum order sets priority.
        // The current hits and text reads become the new baselines.
        if (raised > kind && !current.IsDismissed(raised))
            return new SessionCheckState(raised, hits, current.Dismissed, e.TextReads);
        // A cleared kind keeps the dismissal bits but zeroes both baselines.
        return kind != current.Kind
            ? new SessionCheckState(kind, 0, current.Dismissed)
            : current;
    }

    /// <summary>
    /// Whether the evidence since the raise contradicts the shown kind, putting it away
    /// rather than dismissing it.
    /// </summary>
    private static bool Disproved(SessionCheckState shown, in SessionEvidenceSnapshot e,
        SessionCheckThresholds t, SessionCheckContext c) => shown.Kind switch
    {
        // Dialogue was read or attributed, or the first line is no longer pending.
        SessionCheckKind.NoDialogue => e.DialogueReads + e.PackHits > 0 || !c.FirstLinePending,
        // The frame showed a picture for the full black window, text was read since the
        // raise, or the game window is no longer local.
        SessionCheckKind.FullScreen => e.PictureSeconds >= t.BlackSeconds
            || e.TextReads > shown.ReadsAtRaise || !c.LocalGameWindow,
        _ => false,
    };
}
