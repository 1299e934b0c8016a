/*
 * Runs SubtitleSession end to end: test frames are drawn with OpenCV text, read by one lazily
 * built CPU PaddleOCR engine, and resolved against the Pack data. Sessions report each frame as a
 * line, as an empty line when dialogue goes away, or as null when they do nothing, and they tally
 * evidence that SessionCheckModel turns into a reason for silence. AutoStartController is driven
 * through a fake host and an injected clock, and OverlayRead is fed strip looks after a paint.
 */
using System.Drawing;
using GI_Subtitles;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Answers;
using GI_Subtitles.Services.Automation;
using GI_Subtitles.Services.Capture;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Translation;
using GI_Subtitles.Views.Shell;
using OpenCvSharp;
using PaddleOCRSharp;
using Point = OpenCvSharp.Point;

namespace Kaption.Tests;

/// <summary>The loop's decisions on frames drawn here, read by the real engine against the small pack in Data/.</summary>
public class SubtitleSessionTests
{
    /// <summary>
    /// Built on first use and shared by every test in the class, because creating the engine is
    /// costly.
    /// </summary>
    private static readonly Lazy<PaddleOCREngine> Engine = new(() => new PaddleOCREngine(useGpu: false));

    /// <summary>
    /// A 960 × 200 dark frame with each text at x = 40 and the given baseline y. The speaker row is
    /// drawn in its own colour and the line in white.
    /// </summary>
    private static Mat Frame(params (string Text, int Y, Scalar Colour)[] lines)
    {
        var frame = new Mat(200, 960, MatType.CV_8UC3, new Scalar(30, 30, 30));
        foreach (var (text, y, colour) in lines)
            Cv2.PutText(frame, text, new Point(40, y), HersheyFonts.HersheySimplex, 1, colour, 2, LineTypes.AntiAlias);
        return frame;
    }

    /// <summary>
    /// Each session gets a new graph, so conversations do not carry over between tests.
    /// </summary>
    private static SubtitleSession Session(LastShownLineTracker shown, GameAnswers? answers = null) =>
        new(Pack.Game, "pl", Engine.Value, Pack.Matcher, Pack.Graph(), Pack.Pl, null, null, shown, answers);

    [X64Fact]
    public void A_dialogue_frame_becomes_its_line_with_the_speaker_is_recorded_and_a_frame_without_dialogue_clears_it()
    {
        var shown = new LastShownLineTracker();
        var session = Session(shown);
        using var dialogue = Frame(("Guard", 60, new Scalar(75, 184, 242)), ("Who are you, and what brings you here?", 140, Scalar.White));
        using var empty = Frame();

        // The second argument is the frame's time in ms.
        var line = session.Read(dialogue, 0)!.Value;
        Assert.Equal(("Guard", Pack.Pl["102"]), (line.Header, line.Content));
        // The tracker records the English key, the translation and the speaker of the line shown.
        Assert.True(shown.TryGet(out var recorded));
        Assert.Equal((Pack.En["102"], Pack.Pl["102"], "Guard"), (recorded.EnKey, recorded.Pl, recorded.Speaker));

        // A frame with no dialogue gives an empty line, which clears the one shown.
        Assert.Equal("", session.Read(empty, 300)!.Value.Content);
    }

    [X64Fact]
    public void A_black_or_unchanged_frame_does_nothing()
    {
        var session = Session(new LastShownLineTracker());
        using var dialogue = Frame(("Paimon", 60, new Scalar(75, 184, 242)), ("Then let's go together!", 140, Scalar.White));
        using var black = new Mat(200, 960, MatType.CV_8UC3, Scalar.Black);

        Assert.Equal(Pack.Pl["105"], session.Read(dialogue, 0)!.Value.Content);
        // The same frame again returns null, and so does a black frame.
        Assert.Null(session.Read(dialogue, 300));
        Assert.Null(session.Read(black, 600));
        // Only the first read counts as a text read, and the black frame is counted separately.
        Assert.Equal((1, 1, 1), (session.Evidence.Snapshot().TextReads, session.Evidence.MatchedReads, session.Evidence.Snapshot().BlackFrames));
    }

    [X64Fact]
    public void A_line_with_the_players_name_is_matched_and_shown_with_the_name()
    {
        Config.Set(MainWindow.PlayerNameKey, "Aria");
        try
        {
            // Built as the overlay loads the pack, with the setting in force.
            var session = new SubtitleSession(Pack.Game, "pl", Engine.Value, new OptimizedMatcher(Pack.En, Pack.Pl), Pack.Graph(), Pack.Pl,
                null, Config.Get<string>(MainWindow.PlayerNameKey), new LastShownLineTracker());
            using var frame = Frame(("Paimon", 60, new Scalar(75, 184, 242)), ("Aria, wait for me by the old bridge!", 140, Scalar.White));

            // The line with the player's name set resolves, and the name appears in the
            // translation.
            Assert.Equal("Aria, zaczekaj na mnie przy starym moście!", session.Read(frame, 0)!.Value.Content);
        }
        finally
        {
            // The name lives in Config, so it is removed whatever the outcome.
            Config.Remove(MainWindow.PlayerNameKey);
        }
    }

    [X64Fact]
    public void The_shipped_manifest_places_the_answer_box_and_each_option_gets_its_translation_in_order()
    {
        var answers = GameRegistry.Current.Find(Pack.Game)!.Desktop.Answers;
        // The manifest's answer region is placed on a 1920 × 1080 screen, giving the box and scale
        // used to read options.
        Assert.True(AnswerGeometry.TryPlace(answers, new Rectangle(0, 0, 1920, 1080), out var box, out var scale));
        var session = Session(new LastShownLineTracker(), answers);
        using var dialogue = Frame(("Guard", 60, new Scalar(75, 184, 242)), ("Who are you, and what brings you here?", 140, Scalar.White));
        // An image the size of the box, with two options drawn 90 px apart.
        using var options = new Mat(box.Height, box.Width, MatType.CV_8UC3, new Scalar(40, 40, 40));
        Cv2.PutText(options, "I'm just a traveler passing through.", new Point(20, 150), HersheyFonts.HersheySimplex, 0.9, Scalar.White, 2, LineTypes.AntiAlias);
        Cv2.PutText(options, "I came looking for my sibling.", new Point(20, 240), HersheyFonts.HersheySimplex, 0.9, Scalar.White, 2, LineTypes.AntiAlias);
        // Reading Guard's question first sets the conversation, so the graph can offer the
        // player's answers.
        session.Read(dialogue, 0);

        var matches = session.ReadAnswers(options, box, scale, [])!;

        Assert.Equal(new[] { Pack.Pl["103"], Pack.Pl["104"] }, matches.Select(m => m.Translation));
        // The same options image read again gives null.
        Assert.Null(session.ReadAnswers(options, box, scale, []));
    }

    [X64Fact]
    public void A_silent_session_is_explained_by_its_evidence()
    {
        var thresholds = SessionCheckThresholds.From(GameRegionProfile.Get(Pack.Game));
        var context = new SessionCheckContext(true, true, true);
        // Uses a fresh session for each case and reads the frame every 500 ms from 0 up to and
        // including the given seconds.
        SessionCheckKind After(Mat frame, int seconds)
        {
            var session = Session(new LastShownLineTracker());
            for (long ms = 0; ms <= seconds * 1000L; ms += 500)
                session.Read(frame, ms);
            return SessionCheckModel.Evidence(session.Evidence.Snapshot(), thresholds, context);
        }
        using var black = new Mat(200, 960, MatType.CV_8UC3, Scalar.Black);
        using var quiet = Frame();

        // A black frame held for BlackSeconds points to full-screen capture.
        Assert.Equal(SessionCheckKind.FullScreen, After(black, thresholds.BlackSeconds));
        Assert.Equal(SessionCheckKind.None, After(quiet, thresholds.QuietSeconds - 1));
        // A quiet frame gives no verdict one second short of QuietSeconds, and NoDialogue once it
        // is reached.
        Assert.Equal(SessionCheckKind.NoDialogue, After(quiet, thresholds.QuietSeconds));

        // The same unmatched line held on screen counts once.
        var evidence = new SessionEvidence();
        foreach (var text in new[] { "A", "A", "B", "A" })
            evidence.OnRead(ReadOutcome.Unmatched, text);
        // Consecutive repeats collapse: A, A, B, A counts as three.
        Assert.Equal(3, evidence.Snapshot().UnmatchedRun);
    }
}

public class AutoStartControllerTests
{
    /// <summary>
    /// Counts start and stop calls. A start succeeds only when no gate is closed and Accepts is
    /// true, and sets IsTranslationRunning to that result.
    /// </summary>
    private sealed class Host : IAutoStartHost
    {
        public bool IsTranslationRunning { get; set; }
        public StartGate Gate { get; set; }
        public bool Accepts { get; set; } = true;
        public int Starts, Stops;

        public StartGate FirstClosedGate() => Gate;

        public bool StartThroughGates()
        {
            Starts++;
            return IsTranslationRunning = Gate == StartGate.None && Accepts;
        }

        public void StopTranslation()
        {
            Stops++;
            IsTranslationRunning = false;
        }
    }

    [Fact]
    public void The_game_in_front_starts_translation_through_the_gates_and_a_refused_start_waits_five_seconds()
    {
        var host = new Host { Gate = StartGate.Region, Accepts = false };
        var now = DateTimeOffset.UnixEpoch;
        // The clock is injected so the retry delay can be stepped exactly.
        var controller = new AutoStartController(host, enabled: true, () => now);
        Assert.Equal(AutoStartState.WaitingForGame, controller.State);

        controller.OnGameRunningChanged(true);
        controller.OnGameForeground(true);
        // While a gate is closed, the controller reports it and attempts no start.
        Assert.Equal((AutoStartState.Blocked, StartGate.Region, 0), (controller.State, controller.BlockingGate, host.Starts));

        host.Gate = StartGate.None;
        controller.OnGatesChanged();
        // Once the gates open, one start is tried. It is refused, and the state stays Blocked.
        Assert.Equal((AutoStartState.Blocked, 1), (controller.State, host.Starts));
        host.Accepts = true;
        now += TimeSpan.FromSeconds(4.9);
        controller.OnGatesChanged();
        // 4.9 s after the refusal, no retry is made.
        Assert.Equal(1, host.Starts);
        now += TimeSpan.FromSeconds(0.1);
        controller.OnGatesChanged();
        // At 5.0 s the retry goes through, and the session is marked as started by the controller.
        Assert.Equal((AutoStartState.Translating, true), (controller.State, controller.StartedByController));

        // The game closing stops only a session the controller started.
        controller.OnGameRunningChanged(false);
        Assert.Equal((AutoStartState.WaitingForGame, 1, false), (controller.State, host.Stops, host.IsTranslationRunning));
    }

    [Fact]
    public void A_user_stop_pauses_auto_start_and_a_user_started_session_outlives_the_game()
    {
        var host = new Host();
        // No clock is given here, so the controller uses its own.
        var controller = new AutoStartController(host, enabled: true);
        controller.OnGameRunningChanged(true);

        host.IsTranslationRunning = false;
        controller.OnUserStopped();
        controller.OnGameForeground(true);
        // After a user stop, the game coming to the front does not start translation.
        Assert.Equal((AutoStartState.PausedByUser, 0), (controller.State, host.Starts));

        host.IsTranslationRunning = true;
        controller.OnUserStarted();
        controller.OnGameRunningChanged(false);
        // A session the user started survives the game closing: no stop is sent.
        Assert.Equal((AutoStartState.Translating, 0), (controller.State, host.Stops));
    }
}

public class OverlayReadTests
{
    [Fact]
    public void A_read_under_the_band_waits_for_the_paint_and_clear_frames_and_gives_up_on_a_band_that_stays()
    {
        // Default limits throughout, which the timings below depend on.
        var read = new OverlayRead(new OverlayReadLimits());
        // The overlay painted at frame 1 and time 0, and the read waits on strip looks after it.
        read.Painted(1, 0);
        Assert.Null(read.Look(new StripLook(StripSight.Clear, 2), 500));
        Assert.Null(read.Look(new StripLook(StripSight.Clear, 3), 1000));
        // A band at 1100 ms restarts the wait, which is why Restarts is 1 in the result.
        Assert.Null(read.Look(new StripLook(StripSight.Band, 4), 1100));
        Assert.Null(read.Look(new StripLook(StripSight.Clear, 5), 2100));
        Assert.Null(read.Look(new StripLook(StripSight.Clear, 6), 2200));
        var done = read.Look(new StripLook(StripSight.Clear, 7), 2300)!;
        Assert.Equal((OverlayReadState.Read, 1, 1L), (done.State, done.Restarts, done.SwitchFrame));
        // Frames 3 to 7 form the verdict, and frame 1, the paint, is the switch frame.
        Assert.Equal(new long[] { 3, 4, 5, 6, 7 }, done.VerdictFrames);

        read.Painted(8, 5000);
        Assert.Null(read.Look(new StripLook(StripSight.Band, 9), 6000));
        Assert.Null(read.Look(new StripLook(StripSight.Band, 10), 7000));
        // A band still present 3 s after the paint is rejected, and nothing is left pending.
        Assert.Equal(OverlayReadState.Rejected, read.Look(new StripLook(StripSight.Band, 11), 8000)!.State);
        Assert.False(read.Pending);
    }
}
