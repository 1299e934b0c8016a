using System.Globalization;
using System.Text.Json;
using GI_Subtitles.Common;
using GI_Subtitles.Services.Network;

namespace GI_Subtitles.Services.Guess;

/// <summary>
/// The player's own place on the leaderboard, as answered by the feed: the month's global board, the
/// per-game boards, the caller's daily quota and the worker's poll cadence.
/// </summary>
/// <remarks>
/// The parse is lenient: every absent or wrongly typed field becomes the model's neutral value. Both the
/// <c>games</c> map and the older single <c>game</c> object are read. A hidden neighbour carries no name
/// and no tag.
/// </remarks>
public sealed class GuessStanding
{
    /// <summary>The overall board's name on the wire and behind <see cref="Board"/>.</summary>
    public const string GlobalBoard = "global";

    /// <summary>The period the boards are standing in.</summary>
    public string Period { get; init; }

    /// <summary>When the period ends, where the feed says (null when absent).</summary>
    public DateTimeOffset? ClosesAt { get; init; }

    /// <summary>
    /// The month's global board; null when the feed sent none or it holds no rank.
    /// </summary>
    public GuessBoardStanding Global { get; init; }

    /// <summary>The player's answers today.</summary>
    public int TodayPlayed { get; init; }
    /// <summary>The daily cap next to <see cref="TodayPlayed"/> (zero when the feed sent none).</summary>
    public int TodayOf { get; init; }

    /// <summary>The answer's own timestamp, else null.</summary>
    public DateTimeOffset? At { get; init; }

    /// <summary>
    /// True when the caller has played on the global board or any game board this period, or has
    /// answers today.
    /// </summary>
    public bool PlayedThisMonth { get; init; }

    /// <summary>The worker's poll cadence from its <c>poll.minutes</c>; null when absent or not positive.</summary>
    public TimeSpan? PollEvery { get; init; }

    /// <summary>The worker's idle poll cadence from its <c>poll.idleMinutes</c>; null when absent or not positive.</summary>
    public TimeSpan? PollIdle { get; init; }

    /// <summary>The per-game boards by lower-cased name; the global board is never in this map.</summary>
    /// <remarks>
    /// A board with no rank is stored as null.
    /// </remarks>
    public IReadOnlyDictionary<string, GuessBoardStanding> Games { get; init; } = new Dictionary<string, GuessBoardStanding>();

    /// <summary>
    /// The board with the given name: the global board for <see cref="GlobalBoard"/> (case-insensitively),
    /// else the per-game board looked up by its lower-cased name, else null.
    /// </summary>
    public GuessBoardStanding Board(string board)
    {
        // A null or empty name has no board, not even the global one.
        if (string.IsNullOrEmpty(board)) return null;
        if (string.Equals(board, GlobalBoard, StringComparison.OrdinalIgnoreCase)) return Global;
        // Keys were lower-cased on the way in, so lowering the query makes the per-game lookup
        // case-insensitive too; the map's own comparer is ordinal.
        return Games.TryGetValue(board.ToLowerInvariant(), out var standing) ? standing : null;
    }

    /// <summary>
    /// Parses the answer body; null when it is empty, not valid JSON, not an object, or names no period.
    /// </summary>
    public static GuessStanding Parse(string json)
    {
        // Blank input is treated like no answer rather than handed to the JSON reader, which would
        // throw.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            return Parse(document.RootElement);
        }
        catch (JsonException)
        {
            // Only malformed JSON is swallowed here; the element parse below reads every field
            // through guarded helpers.
            return null;
        }
    }

    /// <summary>Reads the answer's root object; null when the shape is not readable at all.</summary>
    public static GuessStanding Parse(JsonElement root)
    {
        // An array or scalar root is a body this model cannot read, so the caller sees null just
        // as for bad JSON.
        if (root.ValueKind != JsonValueKind.Object) return null;
        var period = Str(root, "period");
        // Without a period there is nothing to show.
        if (string.IsNullOrEmpty(period)) return null;

        // Ordinal is enough because every key is trimmed and lower-cased before it is stored.
        var games = new Dictionary<string, GuessBoardStanding>(StringComparer.Ordinal);
        // A play on the global board or on any game board counts as a play this month.
        var playedAny = root.TryGetProperty(GlobalBoard, out var globalEl) && Played(globalEl);
        // When a "games" object is present the older "game" object is ignored entirely, even if
        // both are sent.
        if (root.TryGetProperty("games", out var boards) && boards.ValueKind == JsonValueKind.Object)
        {
            // The global board never lands in the per-game map; it has its own property.
            foreach (var board in boards.EnumerateObject())
            {
                // " Genshin " and "genshin" collapse to one key; a later duplicate overwrites the
                // earlier one.
                var name = board.Name.Trim().ToLowerInvariant();
                // A "global" entry inside "games" is dropped so Board("global") can only ever
                // return the top-level board.
                if (name.Length is 0 || name == GlobalBoard) continue;
                // A board with no rank is still stored, as a null value, so the key stays visible
                // even with nothing to place.
                games[name] = ParseBoard(board.Value);
                // Plays on any game board count toward PlayedThisMonth even when that board has no
                // rank.
                playedAny |= Played(board.Value);
            }
        }
        else if (root.TryGetProperty("game", out var gameEl) && gameEl.ValueKind == JsonValueKind.Object)
        {
            // An older feed answers a single game object carrying its id and standing.
            var name = Str(gameEl, "id");
            // A game object without an id or without a standing adds nothing; no fallback key is
            // invented.
            if (name is { Length: > 0 } && gameEl.TryGetProperty("standing", out var standing))
                games[name.Trim().ToLowerInvariant()] = ParseBoard(standing);
        }

        // Both counts stay zero when "today" is absent or not an object.
        var todayPlayed = 0;
        var todayOf = 0;
        if (root.TryGetProperty("today", out var today) && today.ValueKind == JsonValueKind.Object)
        {
            todayPlayed = Int(today, "played");
            todayOf = Int(today, "of");
        }

        // The worker's own polling cadence; both stay null when it sends none.
        TimeSpan? pollEvery = null;
        TimeSpan? pollIdle = null;
        if (root.TryGetProperty("poll", out var poll) && poll.ValueKind == JsonValueKind.Object)
        {
            var minutes = Int(poll, "minutes");
            // Zero or negative minutes means "no cadence given", so the schedule falls back
            // instead of polling continuously.
            pollEvery = minutes > 0 ? TimeSpan.FromMinutes(minutes) : null;
            var idleMinutes = Int(poll, "idleMinutes");
            pollIdle = idleMinutes > 0 ? TimeSpan.FromMinutes(idleMinutes) : null;
        }

        // Global is parsed independently of playedAny: a played count with no rank yields a
        // null Global but still sets PlayedThisMonth.
        return new GuessStanding
        {
            Period = period,
            ClosesAt = Time(Str(root, "closesAt")),
            Global = root.TryGetProperty(GlobalBoard, out var globalBoard) ? ParseBoard(globalBoard) : null,
            Games = games,
            TodayPlayed = todayPlayed,
            TodayOf = todayOf,
            At = Time(Str(root, "at")),
            PlayedThisMonth = playedAny || todayPlayed > 0,
            PollEvery = pollEvery,
            PollIdle = pollIdle,
        };
    }

    /// <summary>True when a board view is an object with a positive <c>played</c> count.</summary>
    private static bool Played(JsonElement board) =>
        board.ValueKind == JsonValueKind.Object && Int(board, "played") > 0;

    /// <summary>An absolute timestamp string read leniently; null when absent or unreadable.</summary>
    private static DateTimeOffset? Time(string s) =>
        s is not null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null;

    /// <summary>One board's standing; null when there is no rank to show.</summary>
    private static GuessBoardStanding ParseBoard(JsonElement e)
    {
        // A non-object board, such as null or a number, counts as no standing rather than an
        // error.
        if (e.ValueKind != JsonValueKind.Object) return null;
        var rank = Int(e, "rank");
        // A standing with no rank is not a standing: there is nothing to place.
        if (rank < 1) return null;
        return new GuessBoardStanding(
            rank, Int(e, "points"), Int(e, "players"),
            e.TryGetProperty("above", out var above) ? ParseNeighbour(above) : null,
            e.TryGetProperty("below", out var below) ? ParseNeighbour(below) : null)
        {
            LastScored = e.TryGetProperty("lastScored", out var last) ? ParsePlace(last) : null,
            Ahead = ParseAhead(e, rank),
        };
    }

    /// <summary>
    /// The number of rows ahead of the player; null when the field is absent, not an integer, negative, or
    /// not smaller than the rank.
    /// </summary>
    private static int? ParseAhead(JsonElement e, int rank)
    {
        // Ahead must be strictly below the rank: rank 5 allows 0..4 rows ahead, since at most rank
        // − 1 rows can sit above.
        if (!e.TryGetProperty("ahead", out var a) || a.ValueKind != JsonValueKind.Number ||
            !a.TryGetInt32(out var ahead) || ahead < 0 || ahead >= rank) return null;
        return ahead;
    }

    /// <summary>One recalled best placing; null when there is no placing to show.</summary>
    private static GuessPlace ParsePlace(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        var rank = Int(e, "rank");
        var points = Int(e, "points");
        // A placing needs rank and points of at least 1 and a readable time; any one missing drops
        // the whole placing.
        if (rank < 1 || points < 1 || Time(Str(e, "at")) is not { } at) return null;
        return new GuessPlace(rank, points, at);
    }

    /// <summary>One neighbour; a hidden one carries no name and no tag.</summary>
    private static GuessNeighbour ParseNeighbour(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        // Only a literal JSON true hides the neighbour; "true" as a string or 1 does not.
        var hidden = e.TryGetProperty("hidden", out var h) && h.ValueKind == JsonValueKind.True;
        return new GuessNeighbour(
            Int(e, "rank"),
            hidden ? null : Str(e, "name"),
            hidden ? null : Str(e, "tag"),
            hidden,
            Int(e, "points"),
            Int(e, "gap"));
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Absent, non-numeric or NaN values all read as 0, which the callers treat as "not set".
    /// </summary>
    private static int Int(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var p)) return 0;
        if (p.ValueKind == JsonValueKind.Number)
        {
            // Example: 3e10 fails TryGetInt32 and clamps to int.MaxValue; 2.6 rounds to 3.
            if (p.TryGetInt32(out var i)) return i;
            // A number outside Int32's range (or a fraction) is rounded and clamped instead of failing.
            if (p.TryGetDouble(out var d) && !double.IsNaN(d))
                return (int)Math.Clamp(Math.Round(d), int.MinValue, int.MaxValue);
        }
        return 0;
    }
}
