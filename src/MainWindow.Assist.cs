using System.Globalization;
using System.Windows.Threading;
using GI_Subtitles.Services.Assist;
using GI_Subtitles.Services.Capture;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Stamina;
using Rectangle = System.Drawing.Rectangle;

namespace GI_Subtitles;

/// <summary>
/// The in-game helper: <see cref="AssistWatch"/> looks at the game's screens on the loop's capture
/// ticks, <see cref="AssistRecorder"/> keeps what it reads, and the stamina-full notice is planned here.
/// </summary>
public partial class MainWindow : IAssistHost
{
    private AssistWatch? _assist;
    private readonly DispatcherTimer _staminaNotice = new();
    private long _frameSerial;
    private Rectangle? _gameClient;
    private PaddleOCRSharp.PaddleOCREngine? _lineEngine;
    private AssistLineReader? _lineReader;

    /// <summary>Whether the game's window was in front at the last look (every second).</summary>
    private bool GameInFront { get; set; }

    private void StartAssist()
    {
        var recorder = new AssistRecorder(AssistStore.Default, GameRegistry.Current.Find);
        _assist = new AssistWatch(this, AssistReaders.Create, AssistSettings.IsOn, AssistStore.Default,
            GameRegistry.Current.Find, () => GameRegistry.Current.Listed);
        _assist.Read += recorder.Take;
        recorder.StaminaAccepted += _ => CheckStaminaNotice();
        Action changed = () => Dispatcher.BeginInvoke(_assist.SettingsChanged);
        Action stamina = () => Dispatcher.BeginInvoke(CheckStaminaNotice);
        AssistSettings.Changed += changed;
        StaminaSettings.Changed += stamina;
        _staminaNotice.Tick += (_, _) => CheckStaminaNotice();
        Closed += (_, _) =>
        {
            AssistSettings.Changed -= changed;
            StaminaSettings.Changed -= stamina;
            _staminaNotice.Stop();
            _assist.Dispose();
            AssistStore.Default.Flush();
        };
        CheckStaminaNotice();
    }

    /// <summary>The loop found the game's client this tick: a new frame for the helper to look at.</summary>
    internal void OnCaptureTick(Rectangle client)
    {
        _gameClient = client;
        _frameSerial++;
        _assist?.OnCaptureTick();
    }

    private void CheckStaminaNotice()
    {
        _staminaNotice.Stop();
        var wait = StaminaAlarm.Check(GameRegistry.Current.Find(_game), DateTimeOffset.Now,
            (key, fallback) => TryFindResource(key) as string ?? fallback, CultureInfo.CurrentUICulture);
        if (wait is not { } after) return;
        _staminaNotice.Interval = after;
        _staminaNotice.Start();
    }

    string? IAssistHost.SelectedGame => _game;

    IScreenCapture? IAssistHost.Capture => IsTranslationRunning ? _loop.Capture : null;

    long IAssistHost.FrameSerial => _frameSerial;

    AssistLineReader? IAssistHost.LineReader
    {
        get
        {
            var engine = _loop.Engine;
            if (engine != _lineEngine)
                (_lineEngine, _lineReader) = (engine, engine is null ? null : AssistLineReaders.For(engine));
            return _lineReader;
        }
    }

    /// <summary>Only while the game is in front: what lies over it is not the game.</summary>
    bool IAssistHost.TryGetGameClient(out Rectangle client)
    {
        client = _gameClient ?? Rectangle.Empty;
        return GameInFront && _gameClient is not null;
    }

    IReadOnlyList<Rectangle> IAssistHost.OwnWindowAreas() => OwnAreas();

    bool IAssistHost.Post(Action work)
    {
        if (Dispatcher.HasShutdownStarted) return false;
        Dispatcher.BeginInvoke(work);
        return true;
    }
}
