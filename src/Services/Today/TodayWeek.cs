/*
 * Parses week-schedule JSON into English and Polish lists of periods, and picks one list for a UI
 * language. Parse rejects the whole text when it is blank, too long, malformed, of another schema
 * or missing either language array. Rows then checks each entry on its own, skipping bad ones and
 * stopping at MaxRows.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using GI_Subtitles.Common;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Services.Data;

namespace GI_Subtitles.Services.Today;

/// <summary>One period in <c>data/today/week.json</c>.</summary>
public sealed record WeekPeriod(
    string Game, string Kind, string Title, string Label,
    DateTimeOffset? StartsAt, DateTimeOffset EndsAt, string Path);

/// <summary>
/// The parsed <c>data/today/week.json</c>. Each language keeps the file's order, so nothing here
/// sorts. A row that cannot be used is dropped on its own, not the whole file.
/// </summary>
public sealed class TodayWeek
{
    /// <summary>
    /// Nesting deeper than 8 levels makes JsonDocument.Parse throw a JsonException, which Parse
    /// turns into null.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new() { MaxDepth = 8 };

    public const int Schema = 1;
    public const int MaxBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Capped so a corrupt or hostile file cannot make the overlay build an unbounded list.
    /// </summary>
    public const int MaxRows = 400;

    public IReadOnlyList<WeekPeriod> English { get; init; } = Array.Empty<WeekPeriod>();
    public IReadOnlyList<WeekPeriod> Polish { get; init; } = Array.Empty<WeekPeriod>();

    /// <summary>The Polish periods for a Polish UI, falling back to English where there are none.</summary>
    public IReadOnlyList<WeekPeriod> For(string? uiLanguage) =>
        CharacterPageLink.IsPolish(uiLanguage) && Polish.Count > 0 ? Polish : English;

    public static TodayWeek? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxBytes)
            return null;

        try
        {
            using var doc = JsonDocument.Parse(json, Options);
            var root = doc.RootElement;
            // The schema must be an integer equal to Schema, so 1.5 or the string "1" fails.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema", out var schema)
                || schema.ValueKind != JsonValueKind.Number
                || !schema.TryGetInt32(out var ver)
                || ver != Schema)
                return null;

            // Both arrays must exist, even if empty, before either is read.
            if (!IsList(root, "en") || !IsList(root, "pl"))
                return null;

            return new TodayWeek { English = Rows(root, "en"), Polish = Rows(root, "pl") };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool IsList(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Array;

    private static IReadOnlyList<WeekPeriod> Rows(JsonElement root, string lang)
    {
        var list = new List<WeekPeriod>();
        if (!root.TryGetProperty(lang, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return list;

        foreach (var item in arr.EnumerateArray())
        {
            // Only added rows count toward the cap; skipped rows do not.
            if (list.Count >= MaxRows)
                break;
            if (item.ValueKind != JsonValueKind.Object)
                continue;

            var game = Str(item, "game");
            var title = Str(item, "title");
            var path = Str(item, "path");
            // A row needs a nonblank game and title, a parseable endsAt and a site-relative path:
            // "/week" passes, while "week" or "//host/x" are skipped.
            if (string.IsNullOrWhiteSpace(game) || string.IsNullOrWhiteSpace(title)
                || path is null || !path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal)
                || !Time(item, "endsAt", out var ends))
                continue;
            DateTimeOffset? starts = null;
            // An absent or null startsAt means no start; one that is present but unparseable drops
            // the row.
            if (item.TryGetProperty("startsAt", out var s) && s.ValueKind != JsonValueKind.Null)
            {
                if (!Time(item, "startsAt", out var when))
                    continue;
                starts = when;
            }
            // A start after the end drops the row; equal times are kept.
            if (starts is { } a && a > ends)
                continue;

            // Game is trimmed and lowercased, kind defaults to empty, and label stays null when
            // absent.
            list.Add(new WeekPeriod(
                game.Trim().ToLowerInvariant(),
                Str(item, "kind") ?? "",
                title.Trim(),
                Str(item, "label")?.Trim(),
                starts,
                ends,
                path));
        }
        return list;
    }

    /// <summary>
    /// A missing or non-string property reads as null, so a numeric title counts as absent.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Times without an offset are read as UTC, and every result is shifted to UTC: 10:00 at +02:00
    /// becomes 08:00 at offset zero.
    /// </summary>
    private static bool Time(JsonElement e, string name, out DateTimeOffset at) =>
        DateTimeOffset.TryParse(Str(e, name), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out at);
}
