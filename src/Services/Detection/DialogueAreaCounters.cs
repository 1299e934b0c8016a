using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GI_Subtitles.Common;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Data;

namespace GI_Subtitles.Services.Detection;

/// <summary>What a per-game file counts about the dialogue area: where a saved area came from, the shape it was taken on,
/// how a drawing measured up, the same placement asked for again, and a record of the game's first run.</summary>
public sealed class DialogueAreaCounters
{
    /// <summary>The per-game file, beside the game's other files.</summary>
    public const string FileName = "area.json";

    public const string FirstRunPendingKey = "Area.FirstRunPending";

    public const string KeptWidened = "keptWidened";
    public const string KeptMine = "keptMine";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private sealed class GameFile
    {
        public FirstRunReport? FirstRun { get; set; }
        public int Version { get; set; } = 1;
        public Dictionary<string, int> Areas { get; set; } = new();
        public Dictionary<string, int> Shapes { get; set; } = new();
        public Dictionary<string, int> Drawings { get; set; } = new();
        public Dictionary<string, int> PlacedAgain { get; set; } = new();
    }

    private readonly object _lock = new();
    private readonly Func<string, string> _fileFor;
    private readonly TimeSpan _debounce;
    private readonly Dictionary<string, GameFile> _games = new(StringComparer.Ordinal);
    private readonly HashSet<string> _dirty = new(StringComparer.Ordinal);
    private System.Threading.Timer? _timer;

    /// <summary>The counters of every run on this machine.</summary>
    public static DialogueAreaCounters Default { get; } = new(
        game => Path.Combine(GameDataPaths.GameDir(game), FileName),
        TimeSpan.FromSeconds(5));

    public DialogueAreaCounters(Func<string, string> fileFor, TimeSpan debounce)
    {
        _fileFor = fileFor ?? throw new ArgumentNullException(nameof(fileFor));
        // A negative debounce is treated as zero, which means writing at once.
        _debounce = debounce < TimeSpan.Zero ? TimeSpan.Zero : debounce;
    }

    /// <summary>
    /// A capture picture's own shape, bucketed the way the counts are kept: 16:9, 16:10, 21:9, 4:3, and whatever else.
    /// </summary>
    public static string ShapeOf(int width, int height)
    {
        // A zero or negative side cannot give a ratio, so the picture is bucketed as other.
        if (width <= 0 || height <= 0) return "other";
        double ratio = (double)width / height;
        // The tolerance is ±0.02 on the ratio. For example 1366x768 gives 1.779, which counts as
        // 16:9.
        if (Math.Abs(ratio - 16.0 / 9) < 0.02) return "16:9";
        if (Math.Abs(ratio - 16.0 / 10) < 0.02) return "16:10";
        // 21:9 is taken as a range, since 2560x1080 gives about 2.37 and 3440x1440 about 2.39,
        // both well away from 21/9.
        if (ratio > 2.30 && ratio < 2.42) return "21:9";
        if (Math.Abs(ratio - 4.0 / 3) < 0.02) return "4:3";
        return "other";
    }

    /// <summary>
    /// Whether a capture picture is at least as wide as 16:9, give or take a hundredth.
    /// </summary>
    public static bool IsMeasuredShape(int width, int height) =>
        height > 0 && (double)width / height >= 1.7677777777777777;

    /// <summary>What one saved choice is called in the counts.</summary>
    public static string NameOf(AreaOrigin origin) => origin switch
    {
        AreaOrigin.Followed => "followed",
        AreaOrigin.Widened => "widened",
        AreaOrigin.Drawn => "drawn",
        AreaOrigin.Typed => "typed",
        AreaOrigin.Chosen => "chosen",
        AreaOrigin.Undone => "undone",
        _ => "placed",
    };

    /// <summary>One choice, counted under its own name among the areas.</summary>
    public void CountChoice(string gameId, string choice) =>
        Change(gameId, f => Add(f.Areas, choice));

    /// <summary>
    /// One saved choice, where it came from, and the shape of the capture picture it stood over. <paramref name="clientWidth"/>
    /// is <c>0</c> when no picture was taken (a typed area); only placed and followed areas with a picture are counted by shape.
    /// </summary>
    public void CountArea(string gameId, AreaOrigin origin, int clientWidth, int clientHeight) =>
        Change(gameId, f =>
        {
            Add(f.Areas, NameOf(origin));
            // A typed area passes width 0 and is never counted by shape. Only placed and followed
            // areas are counted by shape.
            if (clientWidth > 0 && (origin == AreaOrigin.Placed || origin == AreaOrigin.Followed))
                Add(f.Shapes, ShapeOf(clientWidth, clientHeight));
        });

    /// <summary>One committed drawing, and how it measured up.</summary>
    public void CountDrawing(string gameId, AreaVerdict verdict)
    {
        // A verdict with no name here is not counted at all, and no file is marked dirty.
        string? key = verdict switch
        {
            AreaVerdict.Fits => "fits",
            AreaVerdict.CutsText => "cutsText",
            AreaVerdict.TooBig => "tooBig",
            AreaVerdict.Elsewhere => "elsewhere",
            AreaVerdict.OutsideGame => "outsideGame",
            _ => null,
        };
        if (key != null) Change(gameId, f => Add(f.Drawings, key));
    }

    /// <summary>One placement asked for again, counted under its reason.</summary>
    public void CountPlacedAgain(string gameId, string reason) =>
        Change(gameId, f => Add(f.PlacedAgain, reason));

    /// <summary>
    /// The game's first-run record, written once. Unlike the counts, a later run writes nothing. Returns whether a record was written.
    /// </summary>
    public bool RecordFirstRun(string gameId, FirstRunReport report)
    {
        bool written = false;
        Change(gameId, f =>
        {
            // A record already in the file is never replaced, so only the first run's report
            // survives.
            if (f.FirstRun != null) return;
            f.FirstRun = report;
            written = true;
        });
        return written;
    }

    /// <summary>One line of what this game's file remembers; "" when nothing does.</summary>
    public string Describe(string gameId)
    {
        if (string.IsNullOrEmpty(gameId)) return "";
        lock (_lock)
        {
            var g = Load(gameId);
            static string Part(Dictionary<string, int> d) => string.Join(" ",
                d.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}={p.Value}"));
            return $"Area: {Part(g.Areas)}; shapes {Part(g.Shapes)}; again {Part(g.PlacedAgain)}; drawings {Part(g.Drawings)}.";
        }
    }

    /// <summary>The stored count of one bucket: <c>areas</c>, <c>shapes</c>, <c>drawings</c> or <c>placedAgain</c>.</summary>
    public int Get(string gameId, string bucket, string key)
    {
        lock (_lock)
        {
            var g = Load(gameId);
            Dictionary<string, int> d = bucket switch
            {
                "areas" => g.Areas,
                "shapes" => g.Shapes,
                "drawings" => g.Drawings,
                _ => g.PlacedAgain,
            };
            // An unknown bucket name reads PlacedAgain. A missing key reads 0.
            return d.TryGetValue(key, out int v) ? v : 0;
        }
    }

    /// <summary>The game's first-run record; null when there is none.</summary>
    public FirstRunReport? FirstRun(string gameId)
    {
        lock (_lock) return Load(gameId).FirstRun;
    }

    public void Flush()
    {
        lock (_lock)
        {
            // Only games whose write succeeded leave the dirty set. A failure is kept and tried
            // again on the next flush.
            foreach (string gameId in _dirty.ToArray())
                if (Write(gameId)) _dirty.Remove(gameId);
        }
    }

    private static void Add(Dictionary<string, int> d, string key) => d[key] = d.TryGetValue(key, out int v) ? v + 1 : 1;

    private void Change(string gameId, Action<GameFile> change)
    {
        if (string.IsNullOrEmpty(gameId)) return;
        lock (_lock)
        {
            change(Load(gameId));
            _dirty.Add(gameId);
            // With no debounce, every change is written straight away. A failed write leaves the
            // game dirty for a later Flush.
            if (_debounce == TimeSpan.Zero)
            {
                if (Write(gameId)) _dirty.Remove(gameId);
                return;
            }
            // There is one timer for all games. Each change pushes the flush back by the full
            // debounce, so steady changes put off the write until they pause.
            _timer ??= new System.Threading.Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
            _timer.Change(_debounce, Timeout.InfiniteTimeSpan);
        }
    }

    private bool Write(string gameId)
    {
        try
        {
            // This relies on Load having filled _games for the game. Every caller of Write goes
            // through Change first, which does that.
            AtomicFile.WriteAllText(_fileFor(gameId), JsonSerializer.Serialize(_games[gameId], Json));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Logger.Log.Warn($"Dialogue area counters of {gameId} were not saved: {ex.Message}");
            return false;
        }
    }

    private GameFile Load(string gameId)
    {
        if (_games.TryGetValue(gameId, out var g)) return g;
        GameFile? loaded = null;
        string path;
        try
        {
            path = _fileFor(gameId);
            // A save cut short may have left the file missing; recovery is tried before the file
            // counts as absent.
            if (File.Exists(path) || AtomicFile.RecoverInterruptedSave(path))
                loaded = JsonSerializer.Deserialize<GameFile>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            Logger.Log.Warn($"Dialogue area counters of {gameId} do not read ({ex.GetType().Name}); starting again.");
        }
        // An unreadable file, a missing file or a version other than 1 starts from empty counts.
        // The file is replaced on the next write, so old counts are lost then.
        if (loaded == null || loaded.Version != 1) loaded = new GameFile();
        // Json can set a dictionary to null when the file holds null for it. These lines make sure
        // every bucket exists before Add touches it.
        loaded.Areas ??= new();
        loaded.Shapes ??= new();
        loaded.Drawings ??= new();
        loaded.PlacedAgain ??= new();
        return _games[gameId] = loaded;
    }
}
