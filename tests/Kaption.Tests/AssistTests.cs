/*
 * Tests the in-game helper from pixels to saved data. A stamina reader finds a drawn icon on a
 * synthetic strip and reads the number beside it through a CPU OCR engine. A watch, with its
 * clock, background work and UI posts all run inline, passes each reading to a recorder that fills
 * the store and the stamina settings. The tracker's confirmation counts, the notice's arming and
 * gate, and the store's debounced file writes are each checked at fixed offsets from T0.
 * StaminaSettings and StaminaAlarm.Show are static, so the notice test resets them in a finally
 * block.
 */
using System.Drawing;
using System.Globalization;
using GI_Subtitles.Services.Assist;
using GI_Subtitles.Services.Capture;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Stamina;
using OpenCvSharp;
using PaddleOCRSharp;
using Size = System.Drawing.Size;

namespace Kaption.Tests;

/// <summary>The in-game helper and stamina: reading the counter, the watch, the store, the tracker and the notice.</summary>
public class AssistTests
{
    /// <summary>
    /// One OCR engine, built on CPU on first use and shared by every test in the class that reads
    /// text.
    /// </summary>
    private static readonly Lazy<PaddleOCREngine> Engine = new(() => new PaddleOCREngine(useGpu: false));
    /// <summary>
    /// A fixed capture instant, so every offset in the tracker and notice tests counts from the
    /// same moment.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Text lookup that ignores the key and returns the fallback, so notice titles come out in the
    /// default English wording checked below.
    /// </summary>
    private static readonly Func<string, string, string> English = (_, fallback) => fallback;

    /// <summary>
    /// A pool of 200 units regaining one every 480 s. The screen spec matches the icon only at its
    /// own scale and needs one confirmation for a change and one for a refill, so a single look is
    /// enough.
    /// </summary>
    private static GameManifest Game() => new()
    {
        Id = "testgame",
        GameId = "TestGame",
        Name = "Test Game",
        Stamina = new GameStamina { Name = "Resin", Max = 200, RegenSeconds = 480 },
        Desktop = new GameDesktop
        {
            StaminaScreen = new GameStaminaScreen
            {
                Icon = "testgame",
                Search = new GameRect { X = 0, Y = 0, W = 1, H = 0.1 },
                Scales = [1],
                MinIconScore = 0.8,
                Digits = new GameStaminaDigits { Width = 6, MaxStart = 0.5, InkLevel = 0.6, MaxGap = 1 },
                MinTextScore = 0.5,
                SampleSeconds = 5,
                Confirmations = 1,
                RefillConfirmations = 1,
            },
            Assist = new GameAssist { Readers = new() { ["stamina"] = new GameAssistReader() } },
        },
    };

    /// <summary>The test's own icon: a ring with a bar through it, on the strip's dark grey.</summary>
    private static Mat Icon()
    {
        // A 24x24 three-channel image filled with the strip's background grey, so the pasted icon
        // has no border of another colour.
        var icon = new Mat(24, 24, MatType.CV_8UC3, new Scalar(30, 30, 30));
        Cv2.Circle(icon, new OpenCvSharp.Point(12, 12), 9, new Scalar(60, 200, 240), 3);
        Cv2.Line(icon, new OpenCvSharp.Point(12, 4), new OpenCvSharp.Point(12, 20), new Scalar(240, 120, 60), 3);
        return icon;
    }

    [X64Fact]
    public void The_stamina_reader_reads_the_number_beside_its_icon_through_the_engine()
    {
        var game = Game();
        var spec = game.Desktop.StaminaScreen;
        using var icon = Icon();
        using var strip = new Mat(80, 600, MatType.CV_8UC3, new Scalar(30, 30, 30));
        // Pastes the icon at x 200, y 28 through a sub-matrix view of the strip. The text starts
        // at x 232, just right of the icon's edge at 224, with its baseline at 50, inside the
        // icon's height of 28 to 52.
        icon.CopyTo(new Mat(strip, new Rect(200, 28, 24, 24)));
        Cv2.PutText(strip, "160/200", new OpenCvSharp.Point(232, 50), HersheyFonts.HersheySimplex, 0.8, Scalar.White, 2, LineTypes.AntiAlias);
        // The reader takes four-channel pixels, so the BGR strip is converted before its data is
        // wrapped.
        using var bgra = strip.CvtColor(ColorConversionCodes.BGR2BGRA);
        // The locator gets the test's icon directly, so no embedded resource is involved here.
        using var reader = new StaminaAssistReader(game, "stamina",
            new StaminaScreenReader(game.Stamina, spec, new StaminaLocator(spec, icon)), null, null);

        // The client size passed is 1920x1080, while the pixels are only the 600x80 strip.
        var reading = reader.Look(new AssistPixels(bgra.Data, bgra.Width, bgra.Height), new Size(1920, 1080), T0,
            AssistLineReaders.For(Engine.Value));

        Assert.Equal(AssistOutcome.Read, reading.Outcome);
        Assert.Equal(160, reading.Value);
        // Keyed as the store is: by the game's GameId.
        Assert.Equal("TestGame", reading.GameId);
    }

    [X64Fact]
    public void The_shipped_stamina_icons_are_embedded_where_the_locator_looks_and_a_blank_one_reads_nothing()
    {
        // Takes a shipped game from the registry rather than the test manifest, so the real
        // embedded art is checked.
        var game = GameRegistry.Current.Find("Genshin");
        var spec = game.Desktop.StaminaScreen;

        // The resource name is the locator's prefix, then the spec's icon name, then ".png".
        using var icon = typeof(StaminaLocator).Assembly.GetManifestResourceStream(StaminaLocator.ResourcePrefix + spec.Icon + ".png");
        Assert.NotNull(icon);
        // A blank icon would match everywhere: the reader stays off until the game's art is in.
        Assert.Null(StaminaLocator.ForSpec(spec));
        Assert.Null(AssistReaders.Create(game, "stamina", game.Desktop.Assist.Readers["stamina"]));
    }

    [Fact]
    public void The_watch_stores_what_its_reader_reads_and_the_games_data_can_be_deleted()
    {
        var game = Game();
        // Zero debounce, and each game's file lives in its own folder under the test data root.
        var store = new AssistStore(id => Path.Combine(TestData.Root, "assist-watch", id, AssistStore.FileName), TimeSpan.Zero);
        var host = new Host();
        var reader = new CountingReader();
        // The factory always yields the counting reader and the filter admits every game. The
        // clock is fixed, and background work and queued items run at once on the calling thread,
        // so all work is done before the asserts.
        using var watch = new AssistWatch(host, (_, _, _) => reader, _ => true, store,
            id => id == game.GameId ? game : null, () => [game],
            clock: () => 0, background: work => work(), queue: item => item.Execute());
        // Subscribing the recorder is what moves a reading into the store and on into the stamina
        // settings.
        watch.Read += new AssistRecorder(store, id => id == game.GameId ? game : null).Take;

        watch.OnCaptureTick();   // builds the session
        watch.OnCaptureTick();   // looks

        var stored = Assert.Single(store.Readings("TestGame"));
        // The reading is kept under the local account tag.
        Assert.Equal(("stamina", "160", AssistStore.LocalAccount), (stored.ReaderId, stored.Value, stored.Account));
        // The stamina reading went through the tracker into the settings, armed: full is hours away.
        Assert.Equal(160, StaminaSettings.LoadReading("testgame")?.Value);
        // 160 of 200 at 480 s a unit leaves 40 units, which is 19,200 s or 5 h 20 min to full.
        Assert.True(StaminaSettings.LoadArmed("testgame"));

        // Deleting returns true and clears both the game's stored readings and its saved stamina
        // reading.
        Assert.True(AssistData.DeleteEverything(game, store));
        Assert.Empty(store.Readings("TestGame"));
        Assert.Null(StaminaSettings.LoadReading("testgame"));
        // Disposing the watch disposes the reader it got from the factory.
        watch.Dispose();
        Assert.True(reader.Disposed);
    }

    [Fact]
    public void The_tracker_takes_a_change_after_its_confirmations_and_a_refill_after_more()
    {
        var pool = Game().Stamina;
        // Two agreeing looks confirm a change and three confirm a refill. The 10 s argument bounds
        // how far apart agreeing looks may come, as the refill steps show. The tracker starts from
        // 100 at T0.
        var tracker = new StaminaTracker(pool, 2, 3, TimeSpan.FromSeconds(10), new StaminaReading(100, T0, 480));

        // One second after a reading of 100, no unit has come back yet (each takes 480 s), so 100
        // is what the tracker expected.
        Assert.Equal(StaminaVerdict.AsExpected, tracker.Offer(100, T0.AddSeconds(1)));
        // A drop to 90 is a new value, so it waits for a second look.
        Assert.Equal(StaminaVerdict.Waiting, tracker.Offer(90, T0.AddSeconds(5)));
        // The second look at 90 is accepted and recorded as spending.
        Assert.Equal(StaminaVerdict.Accepted, tracker.Offer(90, T0.AddSeconds(10)));
        Assert.Equal((StaminaChange.Spent, 90), (tracker.LastChange, tracker.Reading!.Value));

        // A refill needs three agreeing looks; one that comes too late starts the count again.
        Assert.Equal(StaminaVerdict.Waiting, tracker.Offer(150, T0.AddSeconds(20)));
        // This look comes 20 s after the one at +20, more than the 10 s allowed, so the count
        // restarts here. The looks at +45 and +50 bring it to three.
        Assert.Equal(StaminaVerdict.Waiting, tracker.Offer(150, T0.AddSeconds(40)));
        Assert.Equal(StaminaVerdict.Waiting, tracker.Offer(150, T0.AddSeconds(45)));
        Assert.Equal(StaminaVerdict.Accepted, tracker.Offer(150, T0.AddSeconds(50)));
        Assert.Equal(StaminaChange.Refilled, tracker.LastChange);
    }

    [Fact]
    public void The_notice_is_armed_only_ahead_of_its_lead_and_fires_once_when_due()
    {
        var game = Game();
        var lead = TimeSpan.FromMinutes(30);
        // 190/200 with 480 s a unit: full 80 minutes after the reading, due 30 minutes before that.
        var reading = new StaminaReading(190, T0, 480);
        // 190 leaves 10 units, which is 4,800 s or 80 min to full. Less the 30 min lead, the
        // notice is due 50 min after T0, which is still ahead, so it arms.
        Assert.True(StaminaNotice.Arms(game.Stamina, reading, lead));
        // 198 leaves 2 units, 16 min to full, already inside the 30 min lead, so it does not arm.
        Assert.False(StaminaNotice.Arms(game.Stamina, reading with { Value = 198 }, lead));
        Assert.Equal(StaminaNoticeStep.Idle, StaminaNotice.Next(game.Stamina, reading, true, false, lead, T0, true).Step);
        // At 51 min, one past the due time, these flags give Later instead of Idle.
        Assert.Equal(StaminaNoticeStep.Later, StaminaNotice.Next(game.Stamina, reading, true, true, lead, T0.AddMinutes(51), false).Step);

        // These settings and the alarm hook are static, so they are set here and undone in the
        // finally block.
        StaminaSettings.Enabled = true;
        StaminaSettings.Notice = true;
        // Saves the 190 reading as accepted and armed, which is the state the alarm checks read.
        StaminaSettings.SaveAccepted(game.Id, reading, true, T0);
        var shown = new List<StaminaNoticeText>();
        var answer = false;
        // Records each notice shown, and returns the current answer as whether it was let through.
        StaminaAlarm.Show = text => { shown.Add(text); return answer; };
        try
        {
            // Before the due time, Check returns how long is left until it: 50 min from T0.
            Assert.Equal(TimeSpan.FromMinutes(50), StaminaAlarm.Check(game, T0, English, CultureInfo.InvariantCulture));
            // Not let through the gate: asked again later, still armed.
            Assert.Equal(StaminaSettings.GateRetry, StaminaAlarm.Check(game, T0.AddMinutes(51), English, CultureInfo.InvariantCulture));
            answer = true;
            // Let through now, so Check returns null. The check after it shows nothing more, which
            // leaves two notices in all: the refused one and this one.
            Assert.Null(StaminaAlarm.Check(game, T0.AddMinutes(52), English, CultureInfo.InvariantCulture));
            Assert.Null(StaminaAlarm.Check(game, T0.AddMinutes(53), English, CultureInfo.InvariantCulture));
            Assert.Equal(2, shown.Count);
            // The title carries the pool's name through the English fallback.
            Assert.Equal("Resin is almost full", shown[1].Title);
        }
        finally
        {
            // Clearing the hook and forgetting the game keep this notice's state from reaching
            // other tests.
            StaminaAlarm.Show = null;
            StaminaSettings.Forget(game.Id);
            StaminaSettings.Enabled = false;
        }
    }

    [Fact]
    public void The_store_writes_after_its_debounce_and_reads_back_what_it_wrote()
    {
        var dir = Path.Combine(TestData.Root, "assist-store");
        Func<string, string> fileFor = id => Path.Combine(dir, id, AssistStore.FileName);
        // With a 200 ms debounce, a record reaches disk only after that pause, without a Flush.
        var store = new AssistStore(fileFor, TimeSpan.FromMilliseconds(200));
        // The account tag is derived from the uid with a salt that the store keeps in its file.
        var tag = store.AccountTag("TestGame", "812345678");
        store.Record("TestGame", tag, "stamina", "160", null!, T0);

        // Right after recording, nothing is on disk yet. The spin then waits up to 10 s for the
        // debounced write.
        Assert.False(File.Exists(fileFor("TestGame")));
        Assert.True(SpinWait.SpinUntil(() => File.Exists(fileFor("TestGame")), TimeSpan.FromSeconds(10)));
        store.Record("TestGame", tag, "stamina", "161", null!, T0.AddMinutes(8));
        // Flush writes the second record without waiting for the debounce.
        store.Flush();

        // A fresh store has only the file to go on, so what it holds is what was written.
        var reloaded = new AssistStore(fileFor, TimeSpan.FromMilliseconds(200));
        // The later record replaced the earlier one for the same reader and account: one reading,
        // 161, seen 8 min after T0.
        var stored = Assert.Single(reloaded.Readings("TestGame"));
        Assert.Equal((tag, "161", T0.AddMinutes(8)), (stored.Account, stored.Value, stored.SeenUtc));
        // The salt came back with the file, so the account keeps its tag.
        Assert.Equal(tag, reloaded.AccountTag("TestGame", "812345678"));
    }

    /// <summary>A game client of 1920x1080 in front, a capture that holds its frame, and the UI thread inline.</summary>
    private sealed class Host : IAssistHost, IScreenCapture
    {
        public string? SelectedGame => "TestGame";
        public IScreenCapture? Capture => this;
        /// <summary>
        /// The frame serial never changes.
        /// </summary>
        public long FrameSerial => 1;
        public AssistLineReader? LineReader => null;
        public bool HoldsFrame => true;
        /// <summary>
        /// Always finds a 1920x1080 client at the origin.
        /// </summary>
        public bool TryGetGameClient(out Rectangle client)
        {
            client = new Rectangle(0, 0, 1920, 1080);
            return true;
        }
        /// <summary>
        /// No windows of its own to black out.
        /// </summary>
        public IReadOnlyList<Rectangle> OwnWindowAreas() => [];
        /// <summary>
        /// Runs posted work at once and reports it accepted, so UI-thread work finishes inside the
        /// tick.
        /// </summary>
        public bool Post(Action work)
        {
            work();
            return true;
        }
        /// <summary>
        /// Reports a copy without writing into the destination, so the reader gets whatever the
        /// buffer already held.
        /// </summary>
        public FrameCopy TryCopyFromLastFrame(ReadOnlySpan<Rectangle> regions, byte[] destination) => FrameCopy.Copied;
    }

    /// <summary>A reader that reads 160 wherever it looks.</summary>
    private sealed class CountingReader : IAssistReader
    {
        /// <summary>
        /// Set by Dispose, so the watch test can check that the watch released its reader.
        /// </summary>
        public bool Disposed { get; private set; }
        public string Id => "stamina";
        public string LogName => "test";
        public string? Screen => null;
        public int PeriodSeconds => 5;
        public bool BlacksOutOwnWindows => false;
        /// <summary>
        /// A fixed 10x10 area, whatever the client.
        /// </summary>
        public Rectangle Area(Rectangle client, bool fixedPlacesAllowed) => new(0, 0, 10, 10);
        /// <summary>
        /// Ignores the pixels and returns a read of 160 with the raw text "160/200", stamped with
        /// the capture time it was given.
        /// </summary>
        public AssistReading Look(AssistPixels pixels, Size client, DateTimeOffset capturedAt, AssistLineReader? read) =>
            new("TestGame", Id, AssistOutcome.Read, AssistRefusal.None, 160, "160/200", capturedAt);
        public void Dispose() => Disposed = true;
    }
}
