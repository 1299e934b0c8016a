using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Answers;
using GI_Subtitles.Services.Automation;
using GI_Subtitles.Services.Capture;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.OCR;
using GI_Subtitles.Services.Rendering;
using GI_Subtitles.Services.Translation;
using GI_Subtitles.Views;
using GI_Subtitles.Views.Shell;
using OpenCvSharp.Extensions;
using PaddleOCRSharp;
using static GI_Subtitles.Common.Logger;
using Rectangle = System.Drawing.Rectangle;

namespace GI_Subtitles;

/// <summary>The game's translation data the overlay reads with, loaded once for the selected game and language.</summary>
internal sealed record GamePack(OptimizedMatcher Matcher, GameDialogueContext? Graph, Dictionary<string, string> Translations);

/// <summary>
/// The live subtitles while translation runs. Each tick, on the UI thread, finds the game's window and
/// keeps the dialogue area right; a worker then captures the area (and the answer box), masks the
/// overlay out where capture sees it, and hands the frame to <see cref="SubtitleSession"/>; what comes
/// back goes on the card. One frame is read at a time.
/// </summary>
internal sealed class TranslationLoop
{
    /// <summary>How long the engine's read check may take on one engine.</summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(15);

    private readonly MainWindow _window;
    private readonly string _game, _lang;
    private readonly GameRegionProfile _profile;
    private Task<GamePack> _pack;
    private readonly Action _stoppedExternally;
    private readonly DispatcherTimer _timer;
    private readonly DialogueAreaFollow _follow = new();
    private readonly DialogueAreaWatch _watch = new();
    private readonly OverlayAreaHistory _ownAreas = new(CaptureVisibility.HideSettleMs);
    private Task<PaddleOCREngine>? _engine;

    /// <summary>The engine once it has started; null before, or when it could not.</summary>
    public PaddleOCREngine? Engine => _engine is { IsCompletedSuccessfully: true } started ? started.Result : null;

    private Task<SubtitleSession>? _session;
    /// <summary>Kept for the loop's life, like the engine: a read may still be using it when translation stops.</summary>
    private readonly GdiScreenCapture _capture = new();

    /// <summary>The capture the in-game helper copies its regions with.</summary>
    public IScreenCapture Capture => _capture;

    private bool _busy;
    private SessionCheckState _check;
    private bool _overText;
    /// <summary>How the last placement on the game's client went; null before one, or with no game window.</summary>
    private PlacementStatus? _placement;
    /// <summary>The area the loop placed itself, and the player's area its last decision found away from the dialogue band.</summary>
    private string? _placedArea, _mismatchedArea;

    public TranslationLoop(MainWindow window, string game, string lang, Task<GamePack> pack, Action stoppedExternally)
    {
        _window = window;
        _game = game;
        _lang = lang;
        _profile = GameRegionProfile.Get(game);
        _pack = pack;
        _stoppedExternally = stoppedExternally;
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(_profile.OcrIntervalMs ?? 300), DispatcherPriority.Background,
            (_, _) => Tick(), window.Dispatcher);
        _timer.Stop();
    }

    public bool IsRunning => _session != null;

    /// <summary>What the running session saw, for the session check; an empty record while none runs.</summary>
    public SessionEvidence Evidence => _session is { IsCompletedSuccessfully: true } started ? started.Result.Evidence : _idle;

    private readonly SessionEvidence _idle = new();

    /// <summary>What the session check finds now; None while translation is stopped.</summary>
    public SessionCheckKind Check => _check.Kind;

    /// <summary>How far the engine got starting: Unavailable when its runtime won't load.</summary>
    public ReaderState Reader => _engine switch
    {
        { IsCompletedSuccessfully: true } => ReaderState.Ready,
        { IsFaulted: true } failed => failed.Exception!.GetBaseException() is OcrRuntimeUnavailableException
            ? ReaderState.Unavailable : ReaderState.Failed,
        _ => ReaderState.Unknown,
    };

    /// <summary>Tries a failed engine again, starting translation with it.</summary>
    public void RetryReader()
    {
        if (_engine is not { IsFaulted: true }) return;
        _engine = null;
        Start();
    }

    /// <summary>Why the area can't be read on the game's client as it is: too small, or partly off the screen.</summary>
    public AreaHold Hold => _placement switch
    {
        PlacementStatus.Unusable => AreaHold.TooSmall,
        PlacementStatus.OffScreen => AreaHold.TurnedOff,
        _ => AreaHold.None,
    };

    /// <summary>What the start card says of the area, from what the loop last decided about it.</summary>
    public RegionAutoFillNote RegionNote
    {
        get
        {
            var region = DialogueAreaStore.Region;
            if (DialogueAreaStore.IsWidened) return RegionAutoFillNote.Adjusted;
            if (DialogueArea.Parse(region) is null)
                return _placement is null or PlacementStatus.Placed ? RegionAutoFillNote.None : RegionAutoFillNote.Failed;
            if (region == _mismatchedArea && !DialogueAreaStore.IsKeptMine) return RegionAutoFillNote.Mismatch;
            return region == _placedArea ? RegionAutoFillNote.Set : RegionAutoFillNote.None;
        }
    }

    /// <summary>Reads with a pack loaded again; a running translation goes on with it.</summary>
    public void Reload(Task<GamePack> pack)
    {
        _pack = pack;
        if (!IsRunning) return;
        Stop();
        Start();
    }

    /// <summary>The dialogue area read last, in screen pixels; null before the first read.</summary>
    public Rectangle? Area { get; private set; }

    /// <summary>The player's and the community's fixes over the pack, as the loop shows them.</summary>
    public TranslationLayers Layers => TranslationLayerRegistry.For(_game, _lang);

    /// <summary>The engine, started as translation starts it when it hasn't been: quick translate reads with it too.</summary>
    public Task<PaddleOCREngine> EnsureEngine()
    {
        var region = DialogueArea.Parse(DialogueAreaStore.Region);
        return _engine ??= Task.Run(() => StartEngine(region is { } r ? new OpenCvSharp.Size(r.Width, r.Height) : null));
    }

    public void Start()
    {
        if (IsRunning) return;
        _overText = CaptureVisibility.Placement == SubtitlePlacement.OverText;
        var engine = EnsureEngine();
        CommunitySync.RefreshIfStale(Layers, () => App.LicenseService.CurrentActivation?.DeviceSessionJwt);
        _session = Task.Run(async () =>
        {
            var pack = await _pack;
            return new SubtitleSession(_game, _lang, await engine, pack.Matcher, pack.Graph, pack.Translations,
                TranslationLayerRegistry.For(_game, _lang), Config.Get<string>(MainWindow.PlayerNameKey), _window.LastShown,
                GameRegistry.Current.Find(_game)?.Desktop?.Answers, _overText ? new OverlayReadLimits() : null);
        });
        DialogueAreaStore.Changed += OnAreaChanged;
        _timer.Start();
        Log.Info($"Translation started for {_game} ({_lang}).");
    }

    public void Stop()
    {
        if (!IsRunning) return;
        _timer.Stop();
        DialogueAreaStore.Changed -= OnAreaChanged;
        DialogueAreaCounters.Default.Flush();
        _session = null;
        _check = default;
        _window.Card.Visibility = Visibility.Collapsed;
        Log.Info("Translation stopped.");
    }

    /// <summary>The first gate keeping an automatic start closed: no game window, or no area to read and none to place.</summary>
    public StartGate FirstClosedGate()
    {
        if (GameWindowDetector.FindGameWindow(_profile) is not { } w)
        {
            _placement = null;
            return StartGate.GameRunning;
        }
        return DialogueArea.Parse(DialogueAreaStore.Region) is null && Place(Client(w)).Status != PlacementStatus.Placed
            ? StartGate.Region : StartGate.None;
    }

    private void OnAreaChanged(AreaChange change) => DialogueArea.SyncCaches(change, _follow, _watch);

    private void Tick()
    {
        if (_busy || _session is not { IsCompleted: true } start) return;
        if (!start.IsCompletedSuccessfully)
        {
            // An engine that did not start is tried afresh next time.
            Log.Error($"Translation could not start: {start.Exception!.GetBaseException().Message}");
            _engine = null;
            Stop();
            _stoppedExternally();
            return;
        }
        if (GameWindowDetector.FindGameWindow(_profile) is not { } w)
        {
            _watch.Interrupt();
            _placement = null;
            return;
        }
        var client = Client(w);
        _window.OnCaptureTick(client);
        if (AreaFor(client) is not { } area) return;
        Area = area;

        long now = Environment.TickCount64;
        var own = _window.OwnAreas();
        _ownAreas.NextTick();
        var before = _ownAreas.Observe(own, now);
        var hints = _window.HintAreas();
        bool mask = CaptureVisibility.MasksOverlay(CaptureVisibility.ShowInRecordings, _window.HideAnswer, backendHonoursHiding: true);
        var answers = GameRegistry.Current.Find(_game)?.Desktop?.Answers;
        Rectangle? box = AnswerGeometry.TryPlace(answers!, client, out var placed, out var scale) ? placed : null;
        var session = start.Result;
        var engine = Engine!;
        _busy = true;
        Task.Run(() =>
        {
            // The in-game helper reads lines with the same engine (AssistLineReaders): one at a time.
            lock (engine)
            {
                using var frame = Grab(area, mask, own, before, hints);
                var line = frame == null ? null : session.Read(frame, now);
                using var boxFrame = box is { } b ? Grab(b, mask, own, before, hints) : null;
                return (Line: line, Answers: boxFrame == null ? null : session.ReadAnswers(boxFrame, box!.Value, scale, own));
            }
        }).ContinueWith(t =>
        {
            _busy = false;
            if (_session != start) return;
            if (t.IsFaulted)
                Log.Warn($"A frame was not read: {t.Exception!.GetBaseException().Message}");
            else
                Show(t.Result.Line, t.Result.Answers, area, client);
            var check = SessionCheckModel.Next(_check, session.Evidence.Snapshot(), SessionCheckThresholds.From(_profile),
                new SessionCheckContext(true, true, session.Evidence.MatchedReads == 0));
            if (check.Kind != _check.Kind)
                Log.Info($"Session check: {check.Kind}.");
            _check = check;
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>One region of the screen as a BGR frame, the overlay (and the hints) painted out where capture sees them; null when GDI could not copy it.</summary>
    private OpenCvSharp.Mat? Grab(Rectangle region, bool mask, IReadOnlyList<Rectangle> own, IReadOnlyList<Rectangle> before, IReadOnlyList<Rectangle> hints)
    {
        using var shot = _capture.CaptureRegion(region.X, region.Y, region.Width, region.Height);
        if (shot == null) return null;
        if (mask) OverlayMask.Apply(shot, region, own, before);
        OverlayMask.Apply(shot, region, hints);
        return shot.ToMat();
    }

    /// <summary>
    /// The area to read on this client, placing or widening it when the client has held still and the saved
    /// one no longer fits; null while the client moves or an area is being placed.
    /// </summary>
    private Rectangle? AreaFor(Rectangle client)
    {
        var placed = Place(client);
        bool known = GameRegistry.Current.Find(_game) != null;
        if (_watch.Observe(GameWindowState.Found, client) == WatchStep.Ready)
            Decide(client, placed, known);
        var mode = DialogueAreaStore.Mode;
        var saved = DialogueArea.Parse(DialogueAreaStore.Region);
        switch (_follow.Observe(client, saved is { } s && (mode != DialogueAreaMode.Auto || s == placed.Area)))
        {
            case FollowStep.Read:
                return saved;
            case FollowStep.Place when placed.Status == PlacementStatus.Placed && DialogueArea.MayPlace(Context(mode, known)):
                Commit(placed.Area, DialogueAreaMode.Auto, saved is null ? AreaOrigin.Placed : AreaOrigin.Followed, client);
                break;
        }
        return null;
    }

    /// <summary>The saved area against a client that has held still: kept, placed, widened to the text, or left.</summary>
    private void Decide(Rectangle client, PlacementResult placed, bool known)
    {
        var mode = DialogueAreaStore.Mode;
        var saved = DialogueArea.Parse(DialogueAreaStore.Region);
        var decision = placed.Status == PlacementStatus.Placed
            ? DialogueAreaReconcile.Decide(saved, mode, client, placed.Area, placed.Text)
            : new AreaDecision(AreaAction.Wait, default, AreaVerdict.None);
        _mismatchedArea = decision.Verdict is AreaVerdict.Elsewhere or AreaVerdict.OutsideGame ? DialogueAreaStore.Region : null;
        if (decision.Action == AreaAction.Place && DialogueArea.MayPlace(Context(mode, known)))
            Commit(decision.Area, DialogueAreaMode.Auto, saved is null ? AreaOrigin.Placed : AreaOrigin.Followed, client);
        else if (decision.Action == AreaAction.Widen)
            Commit(decision.Area, mode, AreaOrigin.Widened, client);
        else if (decision.Action == AreaAction.Keep)
            _watch.MarkDecided(client);
        else
            _watch.MarkUnplaceable(client);
    }

    private static PlaceContext Context(DialogueAreaMode mode, bool known) => new(mode, known, false, false, false, false);

    private void Commit(Rectangle area, DialogueAreaMode mode, AreaOrigin origin, Rectangle client)
    {
        if (origin == AreaOrigin.Followed)
            DialogueAreaCounters.Default.CountPlacedAgain(_game, "moved");
        if (origin == AreaOrigin.Placed)
            _placedArea = DialogueArea.Format(area);
        DialogueAreaStore.Commit(area, mode, origin, quiet: true, client);
    }

    private PlacementResult Place(Rectangle client)
    {
        var placed = DialogueAreaPlacement.Place(_profile, client,
            System.Windows.Forms.SystemInformation.VirtualScreen, DialogueAreaPlacement.MonitorBounds());
        _placement = placed.Status;
        return placed;
    }

    private static Rectangle Client(GameWindowDetector.WindowInfo w) => new(w.GameX, w.GameY, w.GameW, w.GameH);

    /// <summary>Puts the line and the options' translations on the card and places it by the area (over it in overlay mode).</summary>
    private void Show(ComposedSubtitle? line, AnswerMatch[]? answers, Rectangle area, Rectangle client)
    {
        if (line == null && answers == null) return;
        _window.CloseFixForNewerLine();
        var card = _window.Card;
        if (line is { } l)
        {
            card.HeaderText.Text = l.Header;
            card.HeaderText.Visibility = l.Header.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            card.SubtitleText.Text = l.Content;
        }
        if (answers != null)
        {
            card.AnswerText.Text = string.Join("\n", answers.Select(a => a.IsDash ? "—" : a.Translation));
            card.AnswerText.Visibility = card.AnswerSeparator.Visibility = answers.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        bool shows = card.SubtitleText.Text.Length > 0 || card.AnswerText.Visibility == Visibility.Visible;
        card.Visibility = shows ? Visibility.Visible : Visibility.Collapsed;
        if (shows) Place(area, client);
    }

    /// <summary>Places the window by <see cref="OverlayPlacement"/>: beside the area by the saved pads, or over it in overlay mode.</summary>
    private void Place(Rectangle area, Rectangle client)
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        var monitors = screens.Select(s => s.Bounds).ToArray();
        int i = OverlayPlacement.MonitorFor(monitors, area.Location, client);
        if (i < 0) return;
        double scale = MainWindow.GetScaleForScreen(screens[i]);
        var style = _window.Card.Look;
        _window.Card.MaxWidth = area.Width / scale;
        _window.UpdateLayout();
        double reference = SubtitleCard.ReferenceHeight(style, VisualTreeHelper.GetDpi(_window).PixelsPerDip);
        double pad = _overText ? 0 : style.PadVertical ?? _profile.SubtitlePadVertical;
        _window.Card.GrowsUpward = OverlayPlacement.GrowsUpward(area.Top / scale, area.Height / scale, pad, reference);
        _window.Top = OverlayPlacement.WindowTop(area.Top / scale, area.Height / scale, pad, reference, _window.ActualHeight);
        _window.Left = OverlayPlacement.WindowLeft(OverlayPlacement.CentreDip(monitors[i], scale, _overText ? area : client),
            _window.ActualWidth, style.PadHorizontal);
        _window.Scale = scale;
    }

    /// <summary>
    /// The engine the loop reads with: asked for the GPU, and kept there unless <see cref="OcrReadProbe"/> finds the GPU
    /// misreading the word the CPU reads. A runtime that will not load is explained by <see cref="OcrRuntimeDiagnostics"/>.
    /// </summary>
    private static PaddleOCREngine StartEngine(OpenCvSharp.Size? region)
    {
        PaddleOCREngine gpu;
        try { gpu = new PaddleOCREngine(useGpu: true); }
        catch (Exception ex) when (OcrRuntimeDiagnostics.IsRuntimeUnavailable(ex, out var code))
        {
            throw new OcrRuntimeUnavailableException(code, OcrRuntimeDiagnostics.Probe(), ex);
        }
        if (gpu.ExecutionProvider == "CPU") return gpu;
        var canvas = OcrReadProbe.CanvasFor(region);
        var gpuReads = OcrReadProbe.TryRead(gpu, canvas, ProbeTimeout);
        if (gpuReads == true) return gpu;
        var cpu = new PaddleOCREngine(useGpu: false);
        var verdict = OcrReadProbe.Decide(gpuReads, OcrReadProbe.TryRead(cpu, canvas, ProbeTimeout));
        Log.Info($"OCR read check: {verdict}.");
        var (keep, drop) = verdict == OcrReadProbeVerdict.GpuUnreadableCpuReads ? (cpu, gpu) : (gpu, cpu);
        drop.Dispose();
        return keep;
    }
}
