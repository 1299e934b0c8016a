/*
 * Tests HintPlanner, which turns the current signals, the stored HintState and the per-run HintRun
 * into a Show, Keep or Hide decision, and HintPlacement, which fits a hint card into the game
 * client clear of the dialogue box and of any other rectangles that must stay clear. The planner
 * tests advance a fixed T0 by seconds, hours or days to cross its time rules, and the placement
 * tests use a 1920 by 1080 client with one dialogue box and one card size.
 */
using System.Drawing;
using GI_Subtitles.Services.Hints;
using GI_Subtitles.Views.Shell;

namespace Kaption.Tests;

/// <summary>
/// The hint planner over ticks of signals, answered as the overlay's coordinator answers it: Shown when a hint goes
/// up, Stayed once it stayed <see cref="HintPlanner.CountsAfterSeconds"/>, and the next tick told what is up.
/// </summary>
public class HintPlannerTests
{
    /// <summary>Midday here, so that the hours added stay on the planner's (local) day.</summary>
    private static readonly DateTimeOffset T0 = new(new DateTime(2025, 6, 2, 12, 0, 0, DateTimeKind.Local));
    /// <summary>
    /// Every key id has a binding, so no hint is held back because a shortcut is unbound.
    /// </summary>
    private static readonly HintBindings AllBound = HintBindings.From(id => "Alt+Shift+" + id);

    /// <summary>Translating with the game in front, nothing up, no line yet.</summary>
    private static HintSignals Playing(HintBindings? bindings = null) => new()
    {
        Enabled = true, Translating = true, GameInFront = true, Bindings = bindings ?? AllBound,
    };

    /// <summary>
    /// A new-install state dated on T0's day, so that same-day and next-day cases can be measured
    /// from T0.
    /// </summary>
    private static HintState NewInstall() => HintState.Create(GI_Subtitles.Services.Notices.NoticeGate.DayOf(T0), newInstall: true);

    /// <summary>What the coordinator does with a Show that it could place, up to the hint having stayed.</summary>
    private static (HintState, HintRun?) ShowAndStay(HintDecision shown, HintState state, HintRun? run)
    {
        // Shown records the hint on the run, and CountsNow confirms that the threshold itself
        // counts; Stayed, called at T0 plus that many seconds, returns the state and run that the
        // next tick has to use.
        run = HintPlanner.Shown(shown, run, T0);
        Assert.True(HintPlanner.CountsNow(shown, HintPlanner.CountsAfterSeconds));
        return HintPlanner.Stayed(shown.What, shown.Entry, state, run, T0.AddSeconds(HintPlanner.CountsAfterSeconds));
    }

    [Fact]
    public void First_translation_shows_the_sheet_once_and_a_line_coming_up_takes_it_down()
    {
        var state = NewInstall();
        var run = HintRun.Start(T0);
        // One second into a new install's first run, the welcome sheet shows for
        // FirstWelcomeSeconds.
        var first = HintPlanner.Next(Playing(), state, run, T0.AddSeconds(1));
        Assert.Equal(HintDecision.Show(HintShowing.WelcomeSheet, HintPlanner.FirstWelcomeSeconds), first);

        var up = Playing() with { Showing = HintShowing.WelcomeSheet };
        // While the sheet is up it is kept, but a subtitle line coming up hides it.
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(up, state, run, T0.AddSeconds(2)));
        Assert.Equal(HintDecision.Hide, HintPlanner.Next(up with { LineUp = true }, state, run, T0.AddSeconds(2)));

        (state, run) = ShowAndStay(first, state, run);
        Assert.True(run!.WelcomeShown);
        // Gone for this run, and for a new run the same day.
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(Playing(), state, run, T0.AddSeconds(30)));
        // A new run one hour later falls on the same local day, so it still gets Keep.
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(Playing(), state, HintRun.Start(T0.AddHours(1)), T0.AddHours(1)));
        // A later day gets it again, for the shorter time.
        var nextDay = T0.AddDays(1);
        Assert.Equal(HintDecision.Show(HintShowing.WelcomeSheet, HintPlanner.WelcomeSeconds),
            HintPlanner.Next(Playing(), state, HintRun.Start(nextDay), nextDay));
    }

    [Fact]
    public void The_sheet_waits_for_a_quiet_moment_and_for_rows_to_show()
    {
        var run = HintRun.Start(T0);
        // A line one second ago, a line up now, no bindings, or a tick past WelcomeWaitSeconds
        // into the run each hold the sheet back.
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(Playing() with { SecondsSinceLine = 1 }, NewInstall(), run, T0.AddSeconds(5)));
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(Playing() with { LineUp = true, SecondsSinceLine = 0 }, NewInstall(), run, T0.AddSeconds(5)));
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(Playing(default(HintBindings)), NewInstall(), run, T0.AddSeconds(5)));
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(Playing(), NewInstall(), run, T0.AddSeconds(HintPlanner.WelcomeWaitSeconds + 1)));
    }

    [Fact]
    public void A_shortcut_gets_its_echo_which_stays_through_lines_until_its_time()
    {
        var state = NewInstall();
        var hidden = Playing() with { Request = HintRequest.SubtitlesHidden };
        // A SubtitlesHidden request shows its own echo entry for EchoSeconds.
        var echo = HintPlanner.Next(hidden, state, HintRun.Start(T0), T0);
        Assert.Equal(HintDecision.Show(HintShowing.Echo, HintCatalog.EchoSubtitlesHidden), echo);
        Assert.Equal(HintCatalog.EchoSeconds, echo.Seconds);

        var up = Playing() with { Showing = HintShowing.Echo, ShowingEntry = echo.Entry, LineUp = true };
        // An open echo is kept even while a line is up.
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(up, state, HintRun.Start(T0), T0.AddSeconds(1)));
        // A stop echoes without a run; an unbound key or the game away gets none.
        Assert.Equal(HintCatalog.EchoStopped, HintPlanner.Next(Playing() with { Translating = false, Request = HintRequest.TranslationStopped }, state, null, T0).Entry);
        // Only the key that hides subtitles is left unbound here, which is enough to suppress its
        // echo.
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(hidden with { Bindings = HintBindings.From(id => id == HintCatalog.KeyHideSubtitles ? null : "X") }, state, null, T0));
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(hidden with { GameInFront = false }, state, null, T0));
        // Recording a shortcut blocks everything, and takes an open echo down.
        Assert.Equal(HintDecision.Hide, HintPlanner.Next(up with { Blocked = true }, state, null, T0));
    }

    [Fact]
    public void A_silent_session_gets_its_tip_once_a_run_and_what_the_card_cannot_say_goes_to_the_tray()
    {
        var state = NewInstall();
        var run = HintRun.Start(T0) with { WelcomeShown = true };
        var noMatch = Playing() with { Check = SessionCheckKind.NoMatch };
        // At 40 seconds with a NoMatch check, the tip shows; the run already marks the welcome as
        // shown, so it does not get in the way.
        var tip = HintPlanner.Next(noMatch, state, run, T0.AddSeconds(40));
        Assert.Equal(HintDecision.Show(HintShowing.Tip, HintCatalog.TipNoMatch), tip);
        // While that tip is on screen, the check is answered Later.
        Assert.Equal(HintCheckAnswer.Later, HintPlanner.CheckAnswer(SessionCheckKind.NoMatch,
            noMatch with { Showing = HintShowing.Tip, ShowingEntry = tip.Entry }, run, false, 1));

        (state, run) = ShowAndStay(tip, state, run);
        Assert.True(run!.NoMatchShown);
        // Once the tip has stayed, the check answers Shown and the same run gets no second tip.
        Assert.Equal(HintCheckAnswer.Shown, HintPlanner.CheckAnswer(SessionCheckKind.NoMatch, noMatch, run, false, 40));
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(noMatch, state, run, T0.AddSeconds(60)));

        // No dialogue: waited out, or nowhere to show it, the tray says it and the card never does.
        var quiet = Playing() with { Check = SessionCheckKind.NoDialogue };
        // For NoDialogue, 10 seconds answers Later, reaching CheckWaitSeconds answers Cannot, and
        // the fourth argument set to true answers Cannot at once.
        Assert.Equal(HintCheckAnswer.Later, HintPlanner.CheckAnswer(SessionCheckKind.NoDialogue, quiet, run, false, 10));
        Assert.Equal(HintCheckAnswer.Cannot, HintPlanner.CheckAnswer(SessionCheckKind.NoDialogue, quiet, run, false, HintPlanner.CheckWaitSeconds));
        Assert.Equal(HintCheckAnswer.Cannot, HintPlanner.CheckAnswer(SessionCheckKind.NoDialogue, quiet, run, true, 0));
        // The run returned by CheckLeftToTray makes Next stop offering the NoDialogue tip.
        var trayed = HintPlanner.CheckLeftToTray(run, SessionCheckKind.NoDialogue);
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(quiet, state, trayed, T0.AddSeconds(60)));

        // Full screen has no card at all: an open tip goes, and the check goes straight to the tray.
        var full = Playing() with { Check = SessionCheckKind.FullScreen };
        // An open tip is hidden as soon as the check is FullScreen.
        Assert.Equal(HintDecision.Hide, HintPlanner.Next(full with { Showing = HintShowing.Tip, ShowingEntry = tip.Entry }, state, run, T0));
        Assert.Equal(HintCheckAnswer.Cannot, HintPlanner.CheckAnswer(SessionCheckKind.FullScreen, full, run, false, 0));
        // For FullScreen the same run object comes back unchanged.
        Assert.Same(run, HintPlanner.CheckLeftToTray(run, SessionCheckKind.FullScreen));
    }

    [Fact]
    public void With_hints_off_nothing_shows_but_the_echo_that_says_so()
    {
        var off = Playing() with { Enabled = false, Check = SessionCheckKind.NoMatch };
        var run = HintRun.Start(T0);
        // With hints off, neither the NoMatch tip, nor a pinned sheet, nor the hide echo shows.
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(off, NewInstall(), run, T0.AddSeconds(40)));
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(off with { Pinned = true }, NewInstall(), run, T0.AddSeconds(40)));
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(off with { Request = HintRequest.SubtitlesHidden }, NewInstall(), run, T0));
        // Sheets and tips that are already open are taken down.
        Assert.Equal(HintDecision.Hide, HintPlanner.Next(off with { Showing = HintShowing.PinnedSheet }, NewInstall(), run, T0));
        Assert.Equal(HintDecision.Hide, HintPlanner.Next(off with { Showing = HintShowing.Tip, ShowingEntry = HintCatalog.TipNoMatch }, NewInstall(), run, T0));
        Assert.Equal(HintCheckAnswer.Cannot, HintPlanner.CheckAnswer(SessionCheckKind.NoMatch, off, run, false, 0));
        // Only the echo that announces hints being switched off still shows.
        Assert.Equal(HintCatalog.EchoHintsOff, HintPlanner.Next(off with { Request = HintRequest.HintsSwitchedOff }, NewInstall(), run, T0).Entry);
    }

    [Fact]
    public void A_pinned_sheet_stays_through_lines_and_goes_when_unpinned_or_a_window_of_ours_is_up()
    {
        var state = NewInstall();
        var run = HintRun.Start(T0);
        var pinned = Playing() with { Pinned = true };
        // The pinned sheet is shown without a time limit.
        Assert.Equal(HintDecision.Show(HintShowing.PinnedSheet), HintPlanner.Next(pinned, state, run, T0));
        var up = pinned with { Showing = HintShowing.PinnedSheet, LineUp = true };
        // Five minutes later, with a line up, it is still kept.
        Assert.Equal(HintDecision.Keep, HintPlanner.Next(up, state, run, T0.AddMinutes(5)));
        Assert.Equal(HintDecision.Hide, HintPlanner.Next(up with { Pinned = false }, state, run, T0.AddMinutes(5)));
        Assert.Equal(HintDecision.Hide, HintPlanner.Next(up with { OwnWindowUp = true }, state, run, T0.AddMinutes(5)));
        // Its own tips still come first, and it comes back after.
        Assert.Equal(HintCatalog.TipNoMatch, HintPlanner.Next(up with { LineUp = false, Check = SessionCheckKind.NoMatch }, state, run, T0.AddMinutes(5)).Entry);
    }
}

/// <summary>Where the card goes against the game's client, with the sizes the coordinator measures.</summary>
public class HintPlacementTests
{
    /// <summary>
    /// The client, the dialogue box and the card size that every placement expectation below is
    /// computed from.
    /// </summary>
    private static readonly Rectangle Client = new(0, 0, 1920, 1080);
    private static readonly Rectangle Dialogue = new(360, 810, 1200, 200);
    private static readonly Size Card = new(300, 160);

    private static HintScene Scene(double scale = 1, params Rectangle[] keepClear) => new(Client, Dialogue, keepClear, scale);

    [Fact]
    public void The_card_sits_left_just_above_the_dialogue_and_not_over_it()
    {
        Assert.True(HintPlacement.TryPlace(Scene(), HintPlace.Left, Card, Size.Empty, out var placed));
        // Left at scale 1: x is the 16 margin, and y is the dialogue top 810, minus the 24 gap,
        // minus the card height 160, which gives 626.
        Assert.Equal(new HintPlaced(HintPlace.Left, false, new Rectangle(16, 810 - 24 - 160, 300, 160)), placed);
        Assert.False(placed.Bounds.IntersectsWith(Dialogue));
        Assert.True(HintPlacement.TryPlace(Scene(1.5), HintPlace.Left, Card, Size.Empty, out placed));
        // At scale 1.5 only the margin and the gap grow, to 24 and 36; the card keeps its given
        // size.
        Assert.Equal(new Point(24, 810 - 36 - 160), placed.Bounds.Location);
    }

    [Fact]
    public void A_card_that_does_not_fit_left_goes_compact_then_top_then_nowhere()
    {
        var tall = new Size(300, 400);
        // A 400-high card does not fit on the left; given a compact size it stays left in compact
        // form.
        Assert.True(HintPlacement.TryPlace(Scene(), HintPlace.Left, tall, Card, out var placed));
        Assert.Equal((HintPlace.Left, true), (placed.Place, placed.Compact));
        Assert.True(HintPlacement.TryPlace(Scene(), HintPlace.Left, tall, Size.Empty, out placed));
        // Without a compact size it moves to the top, centred horizontally at (1920 - 300) / 2 =
        // 810.
        Assert.Equal(new HintPlaced(HintPlace.Top, false, new Rectangle(810, 43, 300, 400)), placed);
        // The subtitle card over the left spot sends it to the top as well.
        Assert.True(HintPlacement.TryPlace(Scene(1, new Rectangle(0, 600, 400, 40)), HintPlace.Left, Card, Size.Empty, out placed));
        Assert.Equal(HintPlace.Top, placed.Place);
        // When the whole client must stay clear, no spot works, not even the compact one.
        Assert.False(HintPlacement.TryPlace(Scene(1, Client), HintPlace.Left, Card, Card, out _));
    }

    [Fact]
    public void A_placed_card_stays_put_until_something_comes_over_it()
    {
        HintPlacement.TryPlace(Scene(), HintPlace.Top, Card, Size.Empty, out var top);
        // TryKeep returns the same placement while nothing covers it.
        Assert.True(HintPlacement.TryKeep(Scene(), top, Card, Size.Empty, out var kept));
        Assert.Equal(top, kept);
        // Marking its own bounds as keep-clear forces a move, here to the left spot.
        Assert.True(HintPlacement.TryKeep(Scene(1, top.Bounds), top, Card, Size.Empty, out var moved));
        Assert.Equal(HintPlace.Left, moved.Place);
    }
}
