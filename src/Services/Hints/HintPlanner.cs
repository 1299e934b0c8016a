using System;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Notices;
using GI_Subtitles.Views.Shell;

namespace GI_Subtitles.Services.Hints;

public static class HintPlanner
{
    public const double WelcomeSeconds = 12;
    public const double FirstWelcomeSeconds = 20;
    public const double AskedSeconds = 10;

    public const double WelcomeWaitSeconds = 60;
    public const double CountsAfterSeconds = 3;
    public const double CheckWaitSeconds = 30;
    public const double QuietSeconds = 2;
    public const double JustMatchedSeconds = 3;

    public const double HiddenBeforeTipSeconds = 60;
    public const double HiddenTipGapSeconds = 10 * 60;
    public const int HiddenTipsPerRun = 2;

    public const double QuickTranslateAfterSeconds = 3 * 60;
    public const double QuickTranslateNoLineSeconds = 90;
    public const int FixLineAfterLines = 30;
    public const double FixLineFromSeconds = 3;
    public const double FixLineToSeconds = 10;

    public const int TeachingShowsEver = 2;
    public const int TeachingTriesPerRun = 2;

    public static readonly TimeSpan TeachingGap = TimeSpan.FromDays(1);

    public static HintDecision Next(in HintSignals s, HintState state,
        HintRun? run, DateTimeOffset now)
    {
        // Next is the one call that decides what the overlay does this tick; the order below is
        // its priority: blocked, then a reply to the player, then what is already up, then tips of
        // its own.
        ArgumentNullException.ThrowIfNull(state);
        bool open = s.Showing != HintShowing.None;

        // A block outranks everything, even a request, so nothing new opens and an open hint is
        // taken down.
        if (s.Blocked)
            return open ? HintDecision.Hide : HintDecision.Keep;

        // Replies to a request come before the checks on what is showing, so an echo or an asked
        // sheet can replace whatever is up.
        if (Reply(s) is { } reply) return reply;

        bool leaveFullScreen = s.Check == SessionCheckKind.FullScreen;

        switch (s.Showing)
        {
            // An echo is never taken down here; it only leaves on its own time or when a block
            // hides it.
            case HintShowing.Echo:
                return HintDecision.Keep;
            case HintShowing.AskedSheet:
                if (s.OwnWindowUp) return HintDecision.Hide;
                return HintDecision.Keep;
            case HintShowing.Tip:
            case HintShowing.WelcomeSheet:
            {
                // The hidden tip is shown right after a line was matched, so a
                // line being up does not take it down.
                bool hiddenTip = ReferenceEquals(s.ShowingEntry, HintCatalog.TipSubtitlesHidden);
                // A tip or the welcome sheet gives way to a subtitle line, an own window, full
                // screen, hints off or the game leaving the front.
                bool leave = !s.Enabled || !s.GameInFront || s.OwnWindowUp ||
                             leaveFullScreen ||
                             (s.LineUp && !hiddenTip);
                return leave ? HintDecision.Hide : HintDecision.Keep;
            }
        }

        // Nothing is up past this point, or a pinned sheet is; without translation or a run there
        // is nothing of its own to offer.
        if (!s.Enabled || !s.GameInFront || s.OwnWindowUp ||
            !s.Translating || run is null || leaveFullScreen)
            return open ? HintDecision.Hide : HintDecision.Keep;

        if (OnItsOwn(s, state, run, now) is { } own) return own;

        // A pinned sheet stays up for as long as these conditions hold, and only if the bindings
        // give it rows to show.
        if (s.Pinned && HintCatalog.HasRows(s.Bindings))
            return open ? HintDecision.Keep : HintDecision.Show(HintShowing.PinnedSheet);

        return open ? HintDecision.Hide : HintDecision.Keep;
    }

    /// <summary>
    /// Null means no reply, and the planner goes on to its own checks; an asked sheet is refused
    /// while an own window is up or there are no rows.
    /// </summary>
    private static HintDecision? Reply(in HintSignals s) => s.Request switch
    {
        HintRequest.HintsSwitchedOff =>
            HintDecision.Show(HintShowing.Echo, HintCatalog.EchoHintsOff),
        HintRequest.Sheet =>
            s.OwnWindowUp || !HintCatalog.HasRows(s.Bindings) ? null
            : HintDecision.Show(HintShowing.AskedSheet, AskedSeconds),
        HintRequest.SubtitlesHidden => Echo(s, HintCatalog.EchoSubtitlesHidden),
        HintRequest.SubtitlesBack => Echo(s, HintCatalog.EchoSubtitlesBack),
        HintRequest.TranslationStopped => Echo(s, HintCatalog.EchoStopped),
        _ => null,
    };

    /// <summary>
    /// Unlike the other replies, an echo about subtitles or translation needs hints enabled, the
    /// game in front and the bindings allowing it.
    /// </summary>
    private static HintDecision? Echo(in HintSignals s, HintEntry echo) =>
        !s.Enabled || !s.GameInFront || !s.Bindings.Allows(echo) ? null
        : HintDecision.Show(HintShowing.Echo, echo);

    private static HintDecision? OnItsOwn(in HintSignals s, HintState state,
        HintRun run, DateTimeOffset now)
    {
        // Seconds since the run started; the welcome sheet and the quick-translate tip both
        // measure against it.
        double intoRun = (now - run.StartedAt).TotalSeconds;
        string today = NoticeGate.DayOf(now);

        // Subtitles left off: after a minute of it, a sentence about getting
        // them back.
        if (s.HiddenByKeySeconds is >= HiddenBeforeTipSeconds &&
            s.SecondsSinceLineMatched is <= JustMatchedSeconds &&
            s.Bindings.Allows(HintCatalog.TipSubtitlesHidden) &&
            HiddenTipAllowed(s, run, now))
            return HintDecision.Show(HintShowing.Tip, HintCatalog.TipSubtitlesHidden);

        // While a line is up, and for QuietSeconds after it leaves, nothing else starts, so a tip
        // does not land between two lines.
        if (s.LineUp || s.SecondsSinceLine is < QuietSeconds) return null;

        // The subtitle area being held back outranks what the Check found.
        if (HeldTip(s, run) is { } held)
            return HintDecision.Show(HintShowing.Tip, held);

        // With the area in reach, the Check's own sentence, once a run.
        if (s.AreaHold == AreaHold.None &&
            SessionTip(s, run) is { } said)
            return HintDecision.Show(HintShowing.Tip, said);

        // The tip sheet, on its own, within the first minute of a run: not
        // while pinned, once a day, up to the state's limit of days.
        if (!s.Pinned && !run.WelcomeShown && intoRun <= WelcomeWaitSeconds &&
            state.WelcomeDays.Count < state.WelcomeLimit &&
            !state.WelcomeShownOn(today) &&
            HintCatalog.HasRows(s.Bindings))
            return HintDecision.Show(HintShowing.WelcomeSheet,
                state.WelcomeDays.Count == 0 ? FirstWelcomeSeconds : WelcomeSeconds);

        // Teaching tips: at most one a day and a few tries a run; the first
        // one due is shown.
        if (s.TeachingOn && s.Check is not SessionCheckKind.NoMatch &&
            !run.WelcomeShown && run.TeachingTries < TeachingTriesPerRun &&
            !TeachingTipShownOn(state, today))
            foreach (var tip in HintCatalog.TeachingTips)
                if (TeachingTipDue(tip, s, state, intoRun, today, now))
                    return HintDecision.Show(HintShowing.Tip, tip);

        return null;
    }

    /// <summary>The sentence for the subtitle area being held back, when it
    /// has not been said this run and the bindings allow it.</summary>
    public static HintEntry? HeldTip(in HintSignals s, HintRun run)
    {
        // AreaHeldSaid is a bit set indexed by the AreaHold value, so each kind of hold is said at
        // most once a run.
        if (s.AreaHold == AreaHold.None ||
            (run.AreaHeldSaid & (1 << (int)s.AreaHold)) != 0) return null;
        var tip = s.AreaHold == AreaHold.TooSmall
            ? HintCatalog.TipAreaHeldSmall : HintCatalog.TipAreaHeldOff;
        return s.Bindings.Allows(tip) ? tip : null;
    }

    private static HintEntry? SessionTip(in HintSignals s, HintRun run)
    {
        // A Check left to the tray is not said again on screen, nor one already said this run.
        if (!run.LeftToTray(s.Check) && !CheckSaid(run, s.Check))
            return TipFor(s.Check);
        return null;
    }

    public static HintEntry? TipFor(SessionCheckKind kind) => kind switch
    {
        SessionCheckKind.NoDialogue => HintCatalog.TipNoDialogue,
        SessionCheckKind.NoMatch => HintCatalog.TipNoMatch,
        _ => null,
    };

    private static bool CheckSaid(HintRun run, SessionCheckKind kind) => kind switch
    {
        SessionCheckKind.NoDialogue => run.NoDialogueShown,
        SessionCheckKind.NoMatch => run.NoMatchShown,
        _ => false,
    };

    /// <summary>The answer when the player asks for a Check: already shown,
    /// later, or cannot.</summary>
    public static HintCheckAnswer CheckAnswer(SessionCheckKind kind, in HintSignals s,
        HintRun? run, bool noPlace, double waitedSeconds)
    {
        var tip = TipFor(kind);
        if (tip is null) return HintCheckAnswer.Cannot;

        // While the subtitle area is held, a Check has nothing fresh to look at.
        if (!s.Blocked && s.AreaHold != AreaHold.None) return HintCheckAnswer.Later;

        if (run is not null && CheckSaid(run, kind)) return HintCheckAnswer.Shown;

        // The sentence up or on its way out: it is the answer already.
        bool showing = s.Showing == HintShowing.Tip && ReferenceEquals(s.ShowingEntry, tip);
        bool leaving = ReferenceEquals(s.LeavingEntry, tip);
        if (!s.Blocked && (showing || leaving)) return HintCheckAnswer.Later;

        // Checked only after Shown and Later, so an answer already given still reads as Shown even
        // when the overlay cannot show anything now.
        if (s.Blocked || !s.Enabled || !s.Translating || run is null || run.LeftToTray(kind))
            return HintCheckAnswer.Cannot;

        // A moment after a start nobody needs one: the first or second read
        // may simply be in flight.
        if (!noPlace && waitedSeconds < CheckWaitSeconds) return HintCheckAnswer.Later;
        return HintCheckAnswer.Cannot;
    }

    /// <summary>
    /// Sets the bit for kind, the same bit layout that LeftToTray reads; kinds without a tip leave
    /// the run as it is.
    /// </summary>
    public static HintRun? CheckLeftToTray(HintRun? run, SessionCheckKind kind) =>
        run is null || TipFor(kind) is null ? run
        : run with { ChecksLeftToTray = run.ChecksLeftToTray | (1 << (int)kind) };

    private static bool HiddenTipAllowed(in HintSignals s, HintRun run, DateTimeOffset now)
    {
        // The first hidden tip needs no gap; later ones need HiddenTipGapSeconds since the last
        // and a hide that began after it, up to HiddenTipsPerRun.
        if (run.SubtitlesHiddenTips == 0) return true;
        if (run.SubtitlesHiddenTips >= HiddenTipsPerRun ||
            run.SubtitlesHiddenTipAt is not { } last) return false;
        double since = (now - last).TotalSeconds;
        // Hidden time shorter than time since the last tip means the subtitles were hidden again
        // after it, not the same stretch going on.
        return since >= HiddenTipGapSeconds && s.HiddenByKeySeconds < since;
    }

    /// <summary>Whether a teaching tip was already said on the day.</summary>
    private static bool TeachingTipShownOn(HintState state, string day)
    {
        foreach (var tip in HintCatalog.TeachingTips)
            if (state.Tip(tip.Id).Last is { } last && NoticeGate.DayOf(last) == day) return true;
        return false;
    }

    private static bool TeachingTipDue(HintEntry tip, in HintSignals s, HintState state,
        double intoRun, string today, DateTimeOffset now)
    {
        var record = state.Tip(tip.Id);
        // Said twice already, or what it talks about was used already.
        if (record.Count >= HintPlanner.TeachingShowsEver ||
            state.KeyUsed(tip.KeyId) || !s.Bindings.Allows(tip))
            return false;
        // TeachingGap is a full day measured from the last show, on top of the calendar-day check
        // in TeachingTipShownOn.
        if (record.Last is { } last && now - last < TeachingGap) return false;

        if (ReferenceEquals(tip, HintCatalog.TipQuickTranslate))
            return intoRun >= QuickTranslateAfterSeconds &&
                   (s.SecondsSinceLine ?? intoRun) >= QuickTranslateNoLineSeconds;

        if (ReferenceEquals(tip, HintCatalog.TipFixLine))
            return string.CompareOrdinal(today, state.Since) > 0 &&
                   s.LinesShown >= FixLineAfterLines &&
                   s.SecondsSinceLine is >= FixLineFromSeconds and <= FixLineToSeconds;

        return false;
    }

    /// <summary>The sheet was dismissed: it is not offered again this run.</summary>
    public static HintRun? SheetDismissed(HintRun? run) => run is null ? null : run with { WelcomeShown = true };

    /// <summary>
    /// Counts a tip the moment it is shown, so tries are used up even when the tip leaves before
    /// CountsAfterSeconds.
    /// </summary>
    public static HintRun? Shown(HintDecision decision, HintRun? run, DateTimeOffset now)
    {
        if (run is null || decision.Action != HintAction.Show ||
            decision.What != HintShowing.Tip || decision.Entry is not { } entry)
            return run;

        // A teaching tip uses up one of the run's tries; the hidden tip is
        // counted and its time kept.
        if (entry.Kind == HintEntryKind.TeachingTip)
            return run with { TeachingTries = run.TeachingTries + 1 };

        if (ReferenceEquals(entry, HintCatalog.TipSubtitlesHidden))
            return run with
            {
                SubtitlesHiddenTips = run.SubtitlesHiddenTips + 1,
                SubtitlesHiddenTipAt = now,
            };

        return run;
    }

    public static bool CountsNow(in HintDecision decision, double upSeconds) =>
        decision.Action == HintAction.Show && upSeconds >= CountsAfterSeconds;

    /// <summary>What stayed up long enough to count: the welcome sheet keeps
    /// its day, a teaching tip counts toward its record, and the run's own
    /// sentences are marked as said.</summary>
    public static (HintState State, HintRun? Run) Stayed(HintShowing what, HintEntry? entry,
        HintState state, HintRun? run, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Counted only after the hint stayed up CountsAfterSeconds; a flash does not use up a day
        // or a teaching record.
        switch (what)
        {
            case HintShowing.WelcomeSheet:
                state = state.WithWelcomeOn(NoticeGate.DayOf(now));
                if (run is not null) run = run with { WelcomeShown = true };
                break;
            case HintShowing.Tip when entry is { } tip:
                if (tip.Kind == HintEntryKind.TeachingTip)
                {
                    state = state.WithTipShown(tip.Id, now);
                    break;
                }
                // With no run, a run sentence is kept in the saved state, because there is nowhere
                // else to mark it.
                if (run is null) { state = state.WithTipShown(tip.Id, now); break; }
                if (ReferenceEquals(tip, HintCatalog.TipNoMatch))
                    run = run with { NoMatchShown = true };
                else if (ReferenceEquals(tip, HintCatalog.TipNoDialogue))
                    run = run with { NoDialogueShown = true };
                else if (ReferenceEquals(tip, HintCatalog.TipAreaHeldSmall))
                    run = run with { AreaHeldSaid = run.AreaHeldSaid | (1 << (int)AreaHold.TooSmall) };
                else if (ReferenceEquals(tip, HintCatalog.TipAreaHeldOff))
                    run = run with { AreaHeldSaid = run.AreaHeldSaid | (1 << (int)AreaHold.TurnedOff) };
                break;
        }

        return (state, run);
    }
}
