using System.Drawing;
using GI_Subtitles.Models;
using GI_Subtitles.Services.Answers;
using GI_Subtitles.Services.Capture;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.OCR;
using GI_Subtitles.Services.OCR.Classification;
using OpenCvSharp;
using PaddleOCRSharp;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Services.Translation;

/// <summary>
/// What one translating session makes of the frames it is handed (BGR, the program's own windows
/// already masked out): black and unchanged frames are skipped, the rest are read, sorted into
/// speaker and dialogue, cleared of game UI text, resolved and composed into the line to show, which
/// is recorded. It keeps no window and no timer, so the loop's decisions run anywhere.
/// </summary>
public sealed class SubtitleSession
{
    /// <summary>Grey levels above this are letters when frames are compared.</summary>
    private const int InkLevel = 150;

    /// <summary>Less change than this (<see cref="BinaryFrameMetrics"/>) is the same frame.</summary>
    private const double MinChange = 0.01;

    private static readonly TimeSpan OcrTimeout = TimeSpan.FromSeconds(10);

    private readonly string _game, _lang;
    private readonly PaddleOCREngine _engine;
    private readonly GameRegionProfile _profile;
    private readonly ITextBlockClassifier _classifier;
    private readonly SubtitleResolver _resolver;
    private readonly GameDialogueContext? _graph;
    private readonly Dictionary<string, string>? _translations;
    private readonly TranslationLayers? _layers;
    private readonly string? _playerName;
    private readonly IReadOnlyList<string> _tokens;
    private readonly LastShownLineTracker _shown;
    private readonly GameAnswers? _answers;
    private readonly AnswerMatcher? _answerMatcher;
    private readonly OverlayRead? _overText;
    private Mat? _lastInk, _lastAnswerInk;
    private long _frames;
    private string _showing = "";

    /// <param name="answers">The game's answer measurements; null reads no answers.</param>
    /// <param name="overText">Set when the subtitles sit over the game's text: the limits of the read under the band.</param>
    public SubtitleSession(string game, string lang, PaddleOCREngine engine, OptimizedMatcher? matcher,
        GameDialogueContext? graph, Dictionary<string, string>? translations, TranslationLayers? layers,
        string? playerName, LastShownLineTracker shown, GameAnswers? answers = null, OverlayReadLimits? overText = null)
    {
        _game = game;
        _lang = lang;
        _engine = engine;
        _profile = GameRegionProfile.Get(game);
        _classifier = TextBlockClassifierFactory.Create(game);
        _resolver = new SubtitleResolver(game, matcher, graph, translations);
        _graph = graph;
        _translations = translations;
        _layers = layers;
        _playerName = playerName;
        _tokens = GameRegistry.PlayerNameTokens(game);
        _shown = shown;
        _answers = answers;
        if (answers != null)
            _answerMatcher = new AnswerMatcher(graph!, answers.OptionRoles ?? [], translations!, matcher);
        if (overText != null)
            _overText = new OverlayRead(overText);
    }

    /// <summary>What the session saw, for <c>SessionCheckModel</c> to explain a silent one.</summary>
    public SessionEvidence Evidence { get; } = new();

    /// <summary>
    /// The line to show for a frame of the dialogue area, an empty one clearing it; null when the frame
    /// changes nothing (black, unchanged, or taken while the band over the text settles).
    /// </summary>
    public ComposedSubtitle? Read(Mat frame, long nowMs)
    {
        _frames++;
        bool black = FrameBlackness.IsBlack(frame);
        Evidence.OnGameFrame(black, nowMs);
        if (black)
            return null;
        var ink = Ink(frame);
        bool underBand = _overText is { Pending: true };
        if (!underBand && !Differs(ink, _lastInk))
        {
            ink.Dispose();
            return null;
        }
        var sorted = _classifier.Classify(frame, Ocr(frame));
        _lastInk?.Dispose();
        _lastInk = ink;
        string speaker = Join(sorted.NpcBlocks), text = Join(sorted.DialogueBlocks);
        if (_profile.StripsSpeakerNameDecoration)
            speaker = SpeakerNameDecoration.Strip(speaker);

        if (underBand)
        {
            var read = _overText!.Look(new StripLook(SightOf(text), _frames), nowMs);
            if (read != null)
                Log.Info($"Read under the band: {read.State}, {read.Reason} ({read.Restarts} restarts, {read.ElapsedMs} ms).");
            if (read?.State != OverlayReadState.Read)
                return null;
        }

        // Game UI text is dropped: the frame counts as one with nothing read.
        bool gameUi = GameUiTextFilter.IsLikelyGameUI(text);
        var resolution = gameUi ? default : _resolver.Resolve(text, speaker);
        Evidence.OnRead(SessionEvidence.Classify(text, speaker, resolution, gameUi), text);
        string? predicted = _resolver.TryPredictNext(out var en, out var tr) ? SubtitleComposer.Prediction(_layers, en, tr) : null;
        var line = SubtitleComposer.Compose(resolution, !gameUi, predicted, _layers, _playerName, _tokens);
        if (line.Records)
            _shown.Record(_game, _lang, line.Key, line.Layered, line.PackText, speaker, DateTime.UtcNow);
        if (line.Content.Length > 0 && line.Content != _showing)
            _overText?.Painted(_frames, nowMs);
        _showing = line.Content;
        return line;
    }

    /// <summary>
    /// Each option's match, top to bottom, for a frame of the answer box at <paramref name="box"/> (screen
    /// pixels, <paramref name="scale"/> client pixels per canvas unit); null when the box is unchanged.
    /// </summary>
    public AnswerMatch[]? ReadAnswers(Mat frame, Rectangle box, double scale, IReadOnlyList<Rectangle> ownPanels)
    {
        if (_answers?.Ink is not { } ink)
            return null;
        var lit = Ink(frame);
        if (!Differs(lit, _lastAnswerInk))
        {
            lit.Dispose();
            return null;
        }
        _lastAnswerInk?.Dispose();
        _lastAnswerInk = lit;
        var boxes = Ocr(frame).Select(b => (b.Text, R: OcrBlockGeometry.ToTextBlockInfo(b).BoundingRect))
            .Select(b => new AnswerReadBox(b.Text, new Rectangle(box.X + b.R.X, box.Y + b.R.Y, b.R.Width, b.R.Height))).ToList();
        var rows = AnswerRows.Build(boxes, InkBands(frame, ink.Level, box.Y), box, ink.LineHeight * scale, _answers.PillPad * scale, ownPanels);
        return _answerMatcher!.MatchAll(rows, _graph?.OptionsAfterActive(_answers.OptionRoles ?? [], _translations));
    }

    private List<TextBlock> Ocr(Mat frame)
    {
        using var timeout = new CancellationTokenSource(OcrTimeout);
        return _engine.DetectTextFromMat(frame, timeout.Token).TextBlocks;
    }

    private static string Join(List<TextBlockInfo> blocks) => string.Join(" ", blocks.Select(b => b.Text.Trim()));

    /// <summary>Our own line read back under the band means capture still sees the band.</summary>
    private StripSight SightOf(string text)
    {
        var norm = OptimizedMatcher.NormalizeInput(text, true);
        if (norm.Length == 0)
            return StripSight.Empty;
        return OptimizedMatcher.Close(norm, OptimizedMatcher.NormalizeInput(_showing, true), OptimizedMatcher.Limit(norm.Length), out _, out _)
            ? StripSight.Band : StripSight.Clear;
    }

    private static Mat Ink(Mat frame)
    {
        using var gray = frame.CvtColor(ColorConversionCodes.BGR2GRAY);
        return gray.Threshold(InkLevel, 255, ThresholdTypes.Binary);
    }

    private static bool Differs(Mat ink, Mat? last)
    {
        if (last == null || last.Size() != ink.Size())
            return true;
        using var changed = new Mat();
        Cv2.BitwiseXor(ink, last, changed);
        return BinaryFrameMetrics.NormalizedChangeRatio(Cv2.CountNonZero(changed), Cv2.CountNonZero(ink),
            Cv2.CountNonZero(last), ink.Rows * ink.Cols) >= MinChange;
    }

    /// <summary>The runs of rows holding ink at or above <paramref name="level"/>, in screen rows.</summary>
    private static List<AnswerInkBand> InkBands(Mat frame, int level, int top)
    {
        using var gray = frame.CvtColor(ColorConversionCodes.BGR2GRAY);
        using var lit = gray.Threshold(level - 1, 255, ThresholdTypes.Binary);
        using var rows = lit.Reduce(ReduceDimension.Column, ReduceTypes.Max, -1);
        var bands = new List<AnswerInkBand>();
        int height = rows.Rows;
        for (int y = 0, start = -1; y <= height; y++)
        {
            bool inked = y < height && rows.At<byte>(y, 0) > 0;
            if (inked && start < 0) start = y;
            else if (!inked && start >= 0)
            {
                bands.Add(new AnswerInkBand(top + start, top + y));
                start = -1;
            }
        }
        return bands;
    }
}
