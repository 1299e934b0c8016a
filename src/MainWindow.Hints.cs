using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Models;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Hints;
using GI_Subtitles.Services.Stamina;
using GI_Subtitles.Themes;
using GI_Subtitles.Views;
using GI_Subtitles.Views.Shell;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace GI_Subtitles;

/// <summary>
/// The in-game hints: every <see cref="HintInteractivity.TickMs"/> the overlay reads the <see cref="HintSignals"/>,
/// asks <see cref="HintPlanner.Next"/> and carries the decision out on the hint card, placed beside the dialogue by
/// <see cref="HintPlacement"/>. A cursor resting on the card opens the strip; a session check the card cannot say
/// goes to the tray.
/// </summary>
public partial class MainWindow
{
    private const int CURSOR_SHOWING = 1;
    /// <summary>Shift, Ctrl and Alt: while one is down a shortcut may still be held, and its echo waits.</summary>
    private static readonly int[] ShortcutKeys = [0x10, 0x11, 0x12];

    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO { public int Size, Flags; public IntPtr Cursor; public POINT At; }

    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO info);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);

    private HintCardWindow _hintCard = null!;
    private HintStripWindow _hintStrip = null!;
    private HintState _hintState = null!;
    private HintRun? _hintRun;
    /// <summary>What the player just did that the hints answer, until a tick reads it.</summary>
    private HintRequest _hintRequest;
    private HintShowing _hintShowing;
    private HintEntry? _hintEntry, _hintLeaving;
    /// <summary>The decision that put the card up: <see cref="HintPlanner.Stayed"/> counts it once it stayed.</summary>
    private HintDecision _hintShownBy;
    private HintCardViewModel? _hintModel;
    private HintBindings _hintBindings;
    private HintPlaced _hintPlaced;
    private Size _hintFull, _hintCompact;
    private double _hintScale = 1, _hintSeconds, _hintUp;
    private bool _hintCounted, _hintNoPlace;
    private HintPointerState _hintPointer;
    private DateTimeOffset _hintTickAt, _checkSince;
    private DateTimeOffset? _lineAt, _hiddenSince;
    private string _lineText = "";
    private string? _lineKey;
    private int _linesShown, _checksInTray;
    private SessionCheckKind _checkKind;

    private void StartHints()
    {
        _hintState = HintSettings.LoadState(OnboardingFlow.IsFirstRunNeeded(), DateTimeOffset.Now);
        _hintCard = new HintCardWindow();
        _hintStrip = new HintStripWindow();
        _hintStrip.PinClicked += PinHint;
        _hintStrip.MoveClicked += MoveHint;
        _hintStrip.CloseClicked += CloseHint;
        _hintStrip.NeverClicked += () =>
        {
            HideHint();
            HintSettings.Enabled = false;
            _hintRequest = HintRequest.HintsSwitchedOff;
        };
        HotkeyManager.Ran += OnShortcut;
        _hintTickAt = DateTimeOffset.Now;
        // Started by its constructor; the dispatcher holds it.
        new DispatcherTimer(TimeSpan.FromMilliseconds(HintInteractivity.TickMs), DispatcherPriority.Background, (_, _) => HintTick(), Dispatcher);
    }

    private void HintTick()
    {
        var now = DateTimeOffset.Now;
        double passed = (now - _hintTickAt).TotalSeconds;
        _hintTickAt = now;
        if (!HintSettings.AllowedInThisMode)
        {
            HideHint();
            return;
        }
        bool translating = IsTranslationRunning;
        if (!translating) _hintRun = null;
        else if (_hintRun is null)
        {
            _hintRun = HintRun.Start(now);
            _lineAt = null;
            _checksInTray = 0;
        }
        var s = HintSignalsAt(now, translating);
        var decision = HintPlanner.Next(s, _hintState, _hintRun, now);
        if (s.Request != HintRequest.None) _hintRequest = HintRequest.None;
        if (decision.Action == HintAction.Show) ShowHint(decision, s, now);
        else if (decision.Action == HintAction.Hide) HideHint();
        else if (_hintShowing != HintShowing.None) KeepHint(passed, now);
        AnswerCheck(s, now);
        PointAtHint();
    }

    private HintSignals HintSignalsAt(DateTimeOffset now, bool translating)
    {
        // A line comes up when the card's text changes to one.
        var text = translating && Card.Visibility == Visibility.Visible ? Card.SubtitleText.Text : "";
        bool lineUp = text.Length > 0 && text != _lineText;
        _lineText = text;
        if (lineUp) _lineAt = now;
        double? matched = null;
        if (LastShown.TryGet(out var shown))
        {
            if (shown.EnKey != _lineKey) (_lineKey, _linesShown) = (shown.EnKey, _linesShown + 1);
            matched = (DateTime.UtcNow - shown.At).TotalSeconds;
        }
        if (SubtitlesHidden) _hiddenSince ??= now;
        else _hiddenSince = null;
        return new HintSignals
        {
            Enabled = HintSettings.Enabled,
            Pinned = HintSettings.Pinned,
            Blocked = HotkeyManager.IsRecording,
            Translating = translating,
            GameInFront = _autoStart.IsGameForeground,
            OwnWindowUp = Application.Current.Windows.OfType<Window>().Any(w => w != this && w != _frame && w != _hintCard &&
                w != _hintStrip && w.IsVisible && w.WindowState != WindowState.Minimized && (w.IsActive || w.Topmost)),
            Showing = _hintShowing,
            ShowingEntry = _hintEntry,
            LeavingEntry = _hintShowing == HintShowing.None && _hintCard.IsUp ? _hintLeaving : null,
            Request = Array.Exists(ShortcutKeys, k => GetAsyncKeyState(k) < 0) ? HintRequest.None : _hintRequest,
            LineUp = lineUp,
            SecondsSinceLine = (now - _lineAt)?.TotalSeconds,
            HiddenByKeySeconds = (now - _hiddenSince)?.TotalSeconds,
            SecondsSinceLineMatched = matched,
            LinesShown = _linesShown,
            Check = _loop.Check,
            AreaHold = AreaHold,
            TeachingOn = HintSettings.Enabled,
            Bindings = HintBindingsNow(),
        };
    }

    /// <summary>Each shortcut's keys as the player presses them; one without an action is unbound.</summary>
    private static HintBindings HintBindingsNow()
    {
        var actions = (Application.Current as App)?.Hotkeys?.Actions;
        var bound = Config.Get<List<HotkeyData>>(HotkeyManager.ConfigKey, null!) ?? HotkeyManager.Defaults();
        return HintBindings.From(id => actions?.ContainsKey(id) == true && bound.Find(b => b.Id == id) is { } b ? HotkeysPage.Keys(b) : null);
    }

    private string HintText(string key, string fallback) => TryFindResource(key) as string ?? fallback;

    private string WireId => GameRegistry.Current.Find(_game)?.Id ?? "";

    /// <summary>The game's client with the dialogue area and what the card keeps clear of; null without a game window.</summary>
    private HintScene? HintSceneNow()
    {
        if (GameWindowDetector.FindGameWindow(_profile) is not { } w) return null;
        var client = new Rectangle(w.GameX, w.GameY, w.GameW, w.GameH);
        var keep = HintPlacement.GameAreas(GameRegistry.Current.Find(_game)?.Desktop, client, StaminaSettings.Enabled);
        keep.AddRange(OwnAreas());
        return new HintScene(client, _loop.Area ?? DialogueArea.Parse(DialogueAreaStore.Region) ?? Rectangle.Empty, keep,
            GetScaleForScreen(System.Windows.Forms.Screen.FromRectangle(client)));
    }

    private static Size Pixels(System.Windows.Size dips, double scale) =>
        new((int)Math.Ceiling(dips.Width * scale), (int)Math.Ceiling(dips.Height * scale));

    private void ShowHint(HintDecision decision, in HintSignals s, DateTimeOffset now)
    {
        var model = decision.Entry is { } entry
            ? HintCardViewModel.Line(entry, s.Bindings, HintText)
            : HintCardViewModel.Sheet(s.Bindings, HintText, clock: decision.Seconds > 0);
        _hintCard.SetContent(model, GameLook.AccentOf(_game));
        if (HintSceneNow() is not { } scene)
        {
            NoPlaceForHint();
            return;
        }
        var full = Pixels(_hintCard.MeasureContent(model, false), scene.Scale);
        var compact = model.IsSheet ? Pixels(_hintCard.MeasureContent(model, true), scene.Scale) : Size.Empty;
        if (!HintPlacement.TryPlace(scene, HintSettings.Place(WireId), full, compact, out var placed))
        {
            NoPlaceForHint();
            return;
        }
        _hintCard.MeasureContent(model, placed.Compact);
        _hintCard.Present(placed.Bounds.Location, fade: true);
        _hintStrip.Dismiss();
        _hintPointer = default;
        (_hintModel, _hintBindings, _hintFull, _hintCompact, _hintPlaced, _hintScale) = (model, s.Bindings, full, compact, placed, scene.Scale);
        (_hintShowing, _hintEntry, _hintShownBy, _hintUp, _hintCounted, _hintNoPlace) = (decision.What, decision.Entry, decision, 0, false, false);
        // A tip's time follows its length; a pinned sheet has none.
        _hintSeconds = decision.Seconds > 0 ? decision.Seconds
            : decision.What == HintShowing.Tip ? HintCatalog.TipSeconds(model.Message.Length) : 0;
        _hintRun = HintPlanner.Shown(decision, _hintRun, now);
    }

    private void NoPlaceForHint()
    {
        _hintNoPlace = true;
        HideHint();
    }

    /// <summary>The hint that stays: counted once it stayed, gone when its time is up, moved when what it sits beside moves.</summary>
    private void KeepHint(double passed, DateTimeOffset now)
    {
        // The clock stands still while the cursor holds the card.
        if (!_hintPointer.Holds) _hintUp += passed;
        if (!_hintCounted && HintPlanner.CountsNow(_hintShownBy, _hintUp))
        {
            _hintCounted = true;
            var (state, run) = HintPlanner.Stayed(_hintShownBy.What, _hintShownBy.Entry, _hintState, _hintRun, now);
            if (!ReferenceEquals(state, _hintState)) HintSettings.SaveState(_hintState = state);
            _hintRun = run;
        }
        if (_hintSeconds > 0 && _hintUp >= _hintSeconds)
        {
            HideHint();
            return;
        }
        if (HintSceneNow() is not { } scene || !HintPlacement.TryKeep(scene, _hintPlaced, _hintFull, _hintCompact, out var placed))
        {
            NoPlaceForHint();
            return;
        }
        if (placed != _hintPlaced) PlaceHint(placed);
        if (_hintSeconds > 0) _hintCard.SetClock(1 - _hintUp / _hintSeconds);
    }

    private void PlaceHint(HintPlaced placed)
    {
        if (placed.Compact != _hintPlaced.Compact) _hintCard.MeasureContent(_hintModel!, placed.Compact);
        _hintCard.MoveTo(placed.Bounds.Location);
        _hintPlaced = placed;
    }

    private void HideHint()
    {
        _hintStrip.Dismiss();
        _hintPointer = default;
        if (_hintShowing == HintShowing.None) return;
        _hintLeaving = _hintEntry;
        _hintCard.Dismiss(fade: true);
        (_hintShowing, _hintEntry) = (HintShowing.None, null);
    }

    /// <summary>
    /// A session check the card cannot say (hints off, no place for it, or not said in time) goes to the tray,
    /// once a run.
    /// </summary>
    private void AnswerCheck(in HintSignals s, DateTimeOffset now)
    {
        if (s.Check != _checkKind) (_checkKind, _checkSince) = (s.Check, now);
        int bit = 1 << (int)s.Check;
        if (s.Check == SessionCheckKind.None || (_checksInTray & bit) != 0 ||
            HintPlanner.CheckAnswer(s.Check, s, _hintRun, _hintNoPlace, (now - _checkSince).TotalSeconds) != HintCheckAnswer.Cannot)
            return;
        _checksInTray |= bit;
        _hintRun = HintPlanner.CheckLeftToTray(_hintRun, s.Check);
        (Application.Current as App)?.SayInTray(HintText("shell_Card_" + s.Check, ""), HintText("Dash_Card_Session" + s.Check, ""));
    }

    /// <summary>The cursor resting on the card opens the strip above it; away from both, the strip goes.</summary>
    private void PointAtHint()
    {
        var info = new CURSORINFO { Size = Marshal.SizeOf<CURSORINFO>() };
        bool visible = GetCursorInfo(ref info) && (info.Flags & CURSOR_SHOWING) != 0;
        var card = _hintShowing != HintShowing.None ? _hintCard.PhysicalBounds : Rectangle.Empty;
        _hintPointer = HintInteractivity.Next(_hintPointer, visible, new Point(info.At.X, info.At.Y), card,
            _hintStrip.IsVisible ? _hintStrip.PhysicalBounds : Rectangle.Empty, Environment.TickCount64,
            (int)Math.Round(HintInteractivity.RestSlopDip * _hintScale));
        _hintCard.SetResting(_hintPointer.Holds);
        if (!_hintPointer.StripOpen || card.IsEmpty) _hintStrip.Dismiss();
        else if (!_hintStrip.IsVisible)
        {
            _hintStrip.SetMode(_hintModel!.IsSheet ? HintStripMode.Card : HintStripMode.Never, HintSettings.Pinned);
            var size = Pixels(_hintStrip.MeasureContent(), _hintScale);
            _hintStrip.Present(new Point(card.Right - size.Width, card.Top - size.Height));
        }
    }

    /// <summary>Pinning keeps the sheet up with no clock; unpinning lets it go.</summary>
    private void PinHint()
    {
        HintSettings.Pinned = !HintSettings.Pinned;
        if (HintSettings.Pinned && _hintShowing != HintShowing.None && _hintModel is { IsSheet: true })
        {
            (_hintShowing, _hintSeconds) = (HintShowing.PinnedSheet, 0);
            _hintModel = HintCardViewModel.Sheet(_hintBindings, HintText, clock: false);
            _hintCard.SetContent(_hintModel, GameLook.AccentOf(_game), _hintPlaced.Compact);
        }
        _hintStrip.SetMode(HintStripMode.Card, HintSettings.Pinned);
    }

    /// <summary>Moves the card to the other place, and keeps that place for the game.</summary>
    private void MoveHint()
    {
        var other = _hintPlaced.Place == HintPlace.Left ? HintPlace.Top : HintPlace.Left;
        HintSettings.SetPlace(WireId, other);
        if (_hintShowing != HintShowing.None && HintSceneNow() is { } scene &&
            HintPlacement.TryPlace(scene, other, _hintFull, _hintCompact, out var placed))
            PlaceHint(placed);
        _hintStrip.Dismiss();
        _hintPointer = default;
    }

    /// <summary>A closed sheet is not offered again this run; closing the pinned one unpins it.</summary>
    private void CloseHint()
    {
        if (_hintShowing == HintShowing.PinnedSheet) HintSettings.Pinned = false;
        if (_hintModel is { IsSheet: true }) _hintRun = HintPlanner.SheetDismissed(_hintRun);
        HideHint();
    }

    /// <summary>A shortcut just ran: its key counts as used, and what it did is echoed.</summary>
    private void OnShortcut(int id)
    {
        var state = _hintState.WithKeyUsed(id);
        if (!ReferenceEquals(state, _hintState)) HintSettings.SaveState(_hintState = state);
        _hintRequest = id switch
        {
            HintCatalog.KeyToggleTranslation when !IsTranslationRunning => HintRequest.TranslationStopped,
            HintCatalog.KeyHideSubtitles => SubtitlesHidden ? HintRequest.SubtitlesHidden : HintRequest.SubtitlesBack,
            HintCatalog.KeyShowDialogueFrame => HintRequest.Sheet,
            _ => _hintRequest,
        };
    }

    /// <summary>The hint card and strip where a capture may see them, so every read paints them out.</summary>
    internal List<Rectangle> HintAreas()
    {
        var areas = new List<Rectangle>(2);
        if (_hintCard.CanBeInFrame(backendHonoursHiding: true)) areas.Add(_hintCard.PhysicalBounds);
        if (_hintStrip.CanBeInFrame(backendHonoursHiding: true)) areas.Add(_hintStrip.PhysicalBounds);
        return areas;
    }
}
