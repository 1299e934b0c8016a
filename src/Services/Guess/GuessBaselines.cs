/*
 * Keeps the player's place on each board (period, rank, points and an optional time) as a map
 * keyed by lower-cased board name, and turns it to and from a JSON object. Changes go through
 * With, which builds a new instance, so a held instance never changes under a reader. ToJson
 * writes "at" only when a time is set, and Parse keeps only entries with a period and a rank of at
 * least one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GI_Subtitles.Services.Guess;

public sealed record GuessBaseline(string Period, int Rank, int Points, DateTimeOffset? At = null);

public sealed class GuessBaselines
{
    public static readonly GuessBaselines Empty = new(new Dictionary<string, GuessBaseline>());

    private readonly IReadOnlyDictionary<string, GuessBaseline> _boards;

    /// <summary>
    /// A null map is taken as empty; keys are kept as given, so only maps built by With or Parse
    /// are sure to be lower-cased.
    /// </summary>
    public GuessBaselines(IReadOnlyDictionary<string, GuessBaseline> boards) => _boards = boards ?? new Dictionary<string, GuessBaseline>();

    /// <summary>
    /// The name is lower-cased before lookup, so "Global" finds "global"; a null name gives null
    /// instead of throwing.
    /// </summary>
    public GuessBaseline? this[string board] => board is not null && _boards.TryGetValue(board.ToLowerInvariant(), out var v) ? v : null;

    public IEnumerable<string> Boards => _boards.Keys;

    public GuessBaselines With(string board, GuessBaseline? value)
    {
        // Copies into a new ordinal map so this instance is left as it was.
        var next = _boards.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (value is null)
            next.Remove(board.ToLowerInvariant());
        else
            next[board.ToLowerInvariant()] = value;
        return new GuessBaselines(next);
    }

    public string ToJson()
    {
        var root = new JsonObject();
        foreach (var (board, b) in _boards.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var o = new JsonObject { ["period"] = b.Period, ["rank"] = b.Rank, ["points"] = b.Points };
            if (b.At is DateTimeOffset at)
                o["at"] = GuessOvertakeRule.Iso(at);
            root[board] = o;
        }
        return root.ToJsonString();
    }

    public static GuessBaselines Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Empty;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return Empty;
            var boards = new Dictionary<string, GuessBaseline>(StringComparer.Ordinal);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Object)
                    continue;
                var period = prop.Value.TryGetProperty("period", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
                // A missing, non-numeric or out-of-range rank becomes 0, and the check below then
                // drops the board.
                var rank = prop.Value.TryGetProperty("rank", out var r) && r.ValueKind == JsonValueKind.Number && r.TryGetInt32(out var ri) ? ri : 0;
                var pts = prop.Value.TryGetProperty("points", out var q) && q.ValueKind == JsonValueKind.Number && q.TryGetInt32(out var qi) ? qi : 0;
                // A time written with no offset is read as UTC.
                var at = prop.Value.TryGetProperty("at", out var a) && a.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(a.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : (DateTimeOffset?)null;
                // Names that differ only in case land on one key, and the later one in the
                // document wins.
                if (!string.IsNullOrEmpty(period) && rank >= 1)
                    boards[prop.Name.ToLowerInvariant()] = new GuessBaseline(period!, rank, pts, at);
            }
            return new GuessBaselines(boards);
        }
        catch (JsonException)
        {
            return Empty;
        }
    }
}

public sealed record GuessOvertake(string Board, int From, int To, GuessNeighbour Above)
{
    /// <summary>
    /// Case-sensitive: only the exact name "global" counts.
    /// </summary>
    public bool IsGlobal => string.Equals(Board, "global", StringComparison.Ordinal);
}
