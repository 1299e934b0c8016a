using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Automation;
using GI_Subtitles.Services.Capture;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Rendering;
using GI_Subtitles.Services.Translation;
using GI_Subtitles.Views;
using GI_Subtitles.Views.Shell;
using Rectangle = System.Drawing.Rectangle;

namespace GI_Subtitles;

/// <summary>
/// The overlay: a topmost, borderless, transparent window over the game that shows the translated
/// line on a <see cref="SubtitleCard"/>. Clicks pass through it and it never takes focus, so the
/// game keeps the keyboard and mouse. It hosts the <see cref="TranslationLoop"/> and is the auto-start
/// controller's host: the tray, the 9000 shortcut and the game coming to the front start and stop it.
/// </summary>
public partial class MainWindow : Window, IAutoStartHost
{
    /// <summary>The player's in-game name, put in place of the game's player-name tokens.</summary>
    public const string PlayerNameKey = "PlayerName";

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_LAYERED = 0x80000;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const uint WDA_NONE = 0, WDA_EXCLUDEFROMCAPTURE = 0x11;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const int MDT_EFFECTIVE_DPI = 0;

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    private struct POINT { public int X, Y; }

    private readonly string _game = Config.Get("Game", "Genshin");
    private readonly string _lang;
    private readonly GameRegionProfile _profile;
    private readonly TranslationLoop _loop;
    private readonly AutoStartController _autoStart;
    private readonly GateRecheck _gates;
    private Window? _frame;

    /// <summary>The card the line is shown on; collapsed while there is nothing to show.</summary>
    public SubtitleCard Card { get; } = new() { Visibility = Visibility.Collapsed };

    /// <summary>The loop's OCR engine once it has started; the build card reads the UID with it.</summary>
    public PaddleOCRSharp.PaddleOCREngine? OcrEngine => _loop.Engine;

    /// <summary>True while the user has hidden the subtitles with their shortcut.</summary>
    public bool SubtitlesHidden { get; private set; }

    /// <summary>The loaded matcher for the selected game and language; null until it is loaded.</summary>
    public OptimizedMatcher? Matcher { get; private set; }

    /// <summary>The last line put on screen, what a report is made out against.</summary>
    public LastShownLineTracker LastShown { get; } = new();

    /// <summary>What Windows said when asked to keep the overlay out of screen capture.</summary>
    public WindowsHideAnswer HideAnswer { get; internal set; }

    /// <summary>The scale (DPI / 96) of the monitor the card was last placed on.</summary>
    internal double Scale { get; set; } = 1;

    public MainWindow()
    {
        Title = "Kaption";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Card.ApplyStyle(OverlayStyle.FromConfig());
        Content = Card;
        SourceInitialized += (_, _) =>
        {
            HideAnswer = OverGame(this);
            if (CaptureVisibility.LeavesOutOfDuplication(CaptureVisibility.Placement, CaptureVisibility.ShowInRecordings))
                CaptureExclusion.TrySetOutOfDesktopDuplication(new WindowInteropHelper(this).Handle, true);
        };

        _profile = GameRegionProfile.Get(_game);
        _lang = Config.Get<string>(GamePage.LanguageKey)
                ?? GameRegistry.Current.Find(_game)?.Translation?.Targets?.FirstOrDefault() ?? "pl";
        _loop = new TranslationLoop(this, _game, _lang, LoadPack(), () => _autoStart!.OnTranslationStoppedExternally());
        // The reader starts with the overlay, so the start card can move on before translation first runs.
        _ = _loop.EnsureEngine();
        _autoStart = new AutoStartController(this, Config.Get(GamePage.AutoStartTranslationKey, GamePage.AutoStartTranslationDefault));
        _gates = new GateRecheck(_autoStart.OnGatesChanged, post => Dispatcher.BeginInvoke(post));
        // The saved area is a gate; it may be committed from any thread.
        DialogueAreaStore.Changed += _ => Dispatcher.BeginInvoke(_gates.Request);
        // Started by its constructor; the dispatcher holds it.
        new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => WatchGame(), Dispatcher);
        StartHints();
        Closed += (_, _) => _loop.Stop();
        StartAssist();
    }

    /// <summary>The game's pack in the loaded language, read and indexed on a worker; <see cref="Matcher"/> is set once it is.</summary>
    private Task<GamePack> LoadPack() => Task.Run(() =>
    {
        var english = GameText.Read(GameText.TextFile(_game, "en"));
        var translations = GameText.Read(GameText.TextFile(_game, _lang));
        var loaded = new GamePack(new OptimizedMatcher(english, translations),
            GameDialogueContext.Load(GameText.GraphFile(_game), english), translations);
        Matcher = loaded.Matcher;
        return loaded;
    });

    /// <summary>Click-through (transparent + layered), never activated, out of Alt+Tab, and out of capture unless the player asks.</summary>
    private static WindowsHideAnswer OverGame(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE)
            | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        if (!CaptureVisibility.AsksWindowsToHide(CaptureVisibility.ShowInRecordings))
            return WindowsHideAnswer.NotAsked;
        return TryExcludeFromCapture(hwnd) ? WindowsHideAnswer.Hidden : WindowsHideAnswer.Refused;
    }

    /// <summary>Tells the auto-start controller whether the game runs and is in front, and whether the setting allows it.</summary>
    private void WatchGame()
    {
        bool switchPending = GameSwitchHold.AwaitsRestart(_game, Config.Get("Game", "Genshin"));
        _autoStart.SetEnabled(GameSwitchHold.AutoStartEnabled(Config.Get(GamePage.AutoStartTranslationKey, GamePage.AutoStartTranslationDefault), switchPending));
        var processes = Process.GetProcesses();
        var byName = processes.Where(p => GameProcessMatch.NameMatches(_profile, p.ProcessName)).Select(p => (uint)p.Id).ToList();
        foreach (var p in processes) p.Dispose();
        var gamePids = GameProcessMatch.GameProcesses(_profile, byName);
        if (gamePids.Count > 0 != _autoStart.IsGameRunning)
            _autoStart.OnGameRunningChanged(gamePids.Count > 0);
        GetWindowThreadProcessId(GetForegroundWindow(), out uint front);
        GameInFront = gamePids.Contains(front);
        _autoStart.OnGameForeground(GameInFront);
        WatchToday(GameInFront && !switchPending);
        // A closed gate opens without telling anyone; the re-check finds it.
        if (_autoStart.State == AutoStartState.Blocked)
            _gates.Request();
    }

    public bool IsTranslationRunning => _loop.IsRunning;

    public StartGate FirstClosedGate() => _loop.FirstClosedGate();

    public bool StartThroughGates()
    {
        if (FirstClosedGate() != StartGate.None) return false;
        _loop.Start();
        return true;
    }

    public void StopTranslation() => _loop.Stop();

    /// <summary>Starts or stops translating by the player's hand (the tray and the 9000 shortcut).</summary>
    public void ToggleTranslation()
    {
        if (_loop.IsRunning)
        {
            _loop.Stop();
            _autoStart.OnUserStopped();
        }
        else
        {
            StartTranslation();
        }
    }

    /// <summary>Shows or hides a frame around the dialogue area being read (the 9003 shortcut).</summary>
    public void ToggleDialogueFrame()
    {
        if (_frame is { IsVisible: true })
        {
            _frame.Hide();
            return;
        }
        if ((_loop.Area ?? DialogueArea.Parse(DialogueAreaStore.Region)) is not { } area) return;
        double scale = GetScaleForScreen(System.Windows.Forms.Screen.FromRectangle(area));
        if (_frame == null)
        {
            _frame = new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false, ShowActivated = false,
                Content = new Border { BorderThickness = new Thickness(2), BorderBrush = OverlayTokens.Brush(OverlayTokens.Answer) },
            };
            _frame.SourceInitialized += (_, _) => OverGame(_frame);
        }
        // Drawn just outside the area, so the frame never shows in what is read.
        _frame.Left = area.X / scale - 2;
        _frame.Top = area.Y / scale - 2;
        _frame.Width = area.Width / scale + 4;
        _frame.Height = area.Height / scale + 4;
        _frame.Show();
    }

    /// <summary>Where the card shows on screen, in pixels; empty while nothing of it is on screen.</summary>
    internal IReadOnlyList<Rectangle> OwnAreas() =>
        IsVisible && !SubtitlesHidden && Card.Visibility == Visibility.Visible
            ? [new Rectangle((int)(Left * Scale), (int)(Top * Scale), (int)Math.Ceiling(ActualWidth * Scale), (int)Math.Ceiling(ActualHeight * Scale))]
            : [];

    /// <summary>Hides or shows the subtitles (the 9002 shortcut); the card keeps its line meanwhile.</summary>
    public void ToggleSubtitles()
    {
        SubtitlesHidden = !SubtitlesHidden;
        Visibility = SubtitlesHidden ? Visibility.Hidden : Visibility.Visible;
    }

    /// <summary>A monitor's scale (effective DPI / 96), so physical pixels can become DIPs; 1 when Windows does not answer.</summary>
    public static double GetScaleForScreen(System.Windows.Forms.Screen screen)
    {
        var b = screen.Bounds;
        var monitor = MonitorFromPoint(new POINT { X = b.Left + b.Width / 2, Y = b.Top + b.Height / 2 }, MONITOR_DEFAULTTONEAREST);
        return GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpi, out _) == 0 ? dpi / 96.0 : 1.0;
    }

    /// <summary>Asks Windows to leave a window out of screenshots, recordings and screen capture; false when it refuses.</summary>
    public static bool TryExcludeFromCapture(IntPtr hwnd) =>
        hwnd != IntPtr.Zero && SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);

    /// <summary>Lets a window back into screenshots, recordings and screen capture; false when Windows refuses.</summary>
    public static bool TryIncludeInCapture(IntPtr hwnd) =>
        hwnd != IntPtr.Zero && SetWindowDisplayAffinity(hwnd, WDA_NONE);
}
