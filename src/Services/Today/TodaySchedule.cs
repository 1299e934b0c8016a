using System.Text.Json;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Services.Today;

/// <summary>
/// The Today card's offline day/region schedule, parsed from a data.json file.
///
/// `regions` come from the file, never from code; their order is the rotation order.
///
/// `out` is the set of released versions: a domain with a <c>since</c> version is live only
/// once that version is out. Unknown fields and kinds are ignored.
/// </summary>
public sealed class TodaySchedule
{
    /// <summary>
    /// A file with any other schema number is rejected completely.
    /// </summary>
    public const int Schema = 1;

    /// <summary>Refuse ridiculous payloads.</summary>
    public const int MaxBytes = 2 * 1024 * 1024;

    /// <summary>
    /// City ids are positive, and names are non-empty; entries failing either were dropped during
    /// parsing.
    /// </summary>
    public IReadOnlyList<(int City, string Name)> Regions { get; init; } = [];
    public IReadOnlyList<TalentDomain> TalentDomains { get; init; } = [];
    /// <summary>
    /// Compared ordinally, so a version string must match exactly, including case.
    /// </summary>
    public IReadOnlySet<string> VersionsOut { get; init; } = new HashSet<string>();

    /// <summary>Display name of a city, "" when the file assigned none.</summary>
    public string RegionName(int city) => Regions.FirstOrDefault(r => r.City == city).Name ?? "";

    /// <summary>Talent domains that are live: no <c>since</c>, or a version that is out.</summary>
    public IReadOnlyList<TalentDomain> Live(IReadOnlySet<string>? extraVersionsOut = null)
        => TalentDomains.Where(d => d.Since is null || VersionsOut.Contains(d.Since) || (extraVersionsOut?.Contains(d.Since) ?? false)).ToList();

    /// <summary>
    /// Live domains that are open on <paramref name="day"/>, in the order the file lists the
    /// regions. Cities the file's rotation doesn't know sort last.
    /// </summary>
    public IReadOnlyList<TalentDomain> OpenOn(DayOfWeek day, IReadOnlySet<string>? extraVersionsOut = null)
    {
        // ToDictionary throws on a duplicate city, and Parse does not remove duplicates, so a file
        // listing a city twice makes this throw.
        var order = Regions.Select((r, i) => (r.City, i)).ToDictionary(x => x.City, x => x.i);
        return Live(extraVersionsOut).Where(d => d.Days.Contains((int)day))
            .OrderBy(d => order.TryGetValue(d.City, out var i) ? i : int.MaxValue).ToList();
    }

    /// <summary>Parses data.json; unknown kinds are ignored, malformed files return null.</summary>
    public static TodaySchedule? Parse(string? json)
    {
        // Length counts UTF-16 chars, not bytes, so the limit is approximate.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxBytes) return null;
        try
        {
            // A depth of 16 is plenty for this shape, and deeper input fails as a JsonException.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
            var root = doc.RootElement;
            // The file must be an object with schema 1 and game "genshin"; otherwise it is null
            // rather than partly used.
            if (root.ValueKind != JsonValueKind.Object || Int(root, "schema") != Schema || Str(root, "game") != "genshin")
                return null;

            // An entry with a missing or non-integer city or name defaults to 0 or "", and the
            // filter then drops it.
            var regions = Items(root, "regions").Select(r => (Int(r, "city") ?? 0, Str(r, "name") ?? ""))
                .Where(r => r.Item1 > 0 && r.Item2.Length > 0).ToList();
            var domains = new List<TalentDomain>();
            foreach (var item in Items(root, "domains"))
            {
                if (Str(item, "kind") != "talent") continue;          // the only kind the card shows
                var name = Str(item, "name");
                var city = Int(item, "city");
                // Non-numeric or out-of-range days are mapped to -1 and dropped; duplicates
                // collapse, so [1,1,4] becomes [1,4].
                var days = Items(item, "days").Select(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out var d) ? d : -1)
                    .Where(d => d is >= 0 and <= 6).Distinct().ToList();
                // Sorted by rarity so IsBookSet can check positions 2, 3, 4 in order.
                var items = Items(item, "items").Select(i => new DomainItem(Int(i, "id") ?? 0, Str(i, "name") ?? "", Int(i, "rarity") ?? 0))
                    .Where(i => i.Id > 0 && i.Name.Length > 0).OrderBy(i => i.Rarity).ToList();
                // A domain with no name, city, days or a full book set is skipped silently rather
                // than failing the file.
                if (!string.IsNullOrEmpty(name) && city is > 0 && days.Count > 0 && IsBookSet(items))
                    domains.Add(new TalentDomain(name, city.Value, days, items, Str(item, "since")));
            }
            // A file with no usable talent domain counts as malformed.
            if (domains.Count == 0) return null;
            var outSet = new HashSet<string>(Items(root, "out").Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()).Where(s => !string.IsNullOrEmpty(s))!, StringComparer.Ordinal);
            return new TodaySchedule { Regions = regions, TalentDomains = domains, VersionsOut = outSet };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>A talent domain is one teacher's set of books: one per rarity tier, always.</summary>
    private static bool IsBookSet(IReadOnlyList<DomainItem> items)
        => items.Count == 3 && items[0].Rarity == 2 && items[1].Rarity == 3 && items[2].Rarity == 4;

    /// <summary>
    /// A missing or non-array property yields an empty sequence, never an exception.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray() : [];
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static int? Int(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
}
