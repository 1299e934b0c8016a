/*
 * Builds a day's roster of a linked player's characters from two JSON sources: the Calculator's
 * answer in FromApi, and the cache file that ToCacheJson writes and FromCache reads back. Every
 * lookup goes through the Str, Int, Loc and Items helpers, which check the element kind first, so
 * a field of the wrong shape becomes null, zero or empty instead of an exception. ParseRoot limits
 * the size and depth of the text before any parsing. IsUnknownUidAnswer picks out the one failed
 * read, a 404 with unknown_uid, that may replace a cached roster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Services.Today;

/// <summary>The day's read of the linked profile: each character's id, name, element, level, icon
/// and talents, parsed from the Calculator answer or from the cache file.</summary>
public sealed class ShowcaseRoster
{
    /// <summary>
    /// FromCache rejects a file whose schema differs from this value, so bumping it makes every
    /// older cache file read as absent.
    /// </summary>
    public const int CacheSchema = 1;

    /// <summary>The largest JSON text this type reads.</summary>
    public const int MaxBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Empty defaults keep these non-null for a roster built without setting them; FromApi also
    /// maps a null uid or day to "".
    /// </summary>
    public string Uid { get; init; } = "";
    public string Day { get; init; } = "";
    public DateTimeOffset ReadAt { get; init; }
    public IReadOnlyList<ShowcaseCharacter> Characters { get; init; } = Array.Empty<ShowcaseCharacter>();

    /// <summary>The slice of this read the character adapter keeps.</summary>
    public IReadOnlyList<KeptCharacter> Kept() =>
        Characters.Select(c => new KeptCharacter(c.Id, c.Level, c.Talents)).ToList();

    /// <summary>Parse the Calculator read. Null when the envelope is
    /// wrong; an unknown game or a non-object reads as a fresh absence, never a throw.</summary>
    public static ShowcaseRoster FromApi(string json, string uid, string day, DateTimeOffset readAt)
    {
        using JsonDocument doc = ParseRoot(json);
        // ParseRoot returns null for empty, oversized, over-deep or non-JSON text, and the using
        // statement ignores a null document.
        if (doc == null) return null;
        JsonElement root = doc.RootElement;
        // A missing or non-string "game" passes; only a string other than "genshin" rejects. So
        // {"characters":[]} is accepted and gives a roster with zero characters.
        if (root.ValueKind != JsonValueKind.Object
            || Str(root, "game") is { } game && game != "genshin") return null;
        if (!root.TryGetProperty("characters", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
            return null;

        var characters = new List<ShowcaseCharacter>();
        foreach (JsonElement tile in list.EnumerateArray())
        {
            // A tile whose id is missing, empty or over 24 characters is skipped, and the other
            // tiles are still kept.
            string id = Str(tile, "id");
            if (string.IsNullOrEmpty(id) || id.Length > 24) continue;
            // Talents with no string kind are dropped. A level or bonus that is missing,
            // fractional or outside the Int32 range becomes 0.
            var talents = Items(tile, "talents")
                .Select(t => new KeptTalent(Str(t, "kind") ?? "", Str(t, "short") ?? "",
                                            Int(t, "level") ?? 0, Int(t, "bonus") ?? 0))
                .Where(t => t.Kind.Length > 0)
                .ToList();
            // Str returns null unless image is an object, so an image given as a plain string
            // leaves the icon null.
            string icon = tile.TryGetProperty("image", out JsonElement image) ? Str(image, "icon") : null;
            // The name falls back to the id. The element prefers the plain elementKey string, then
            // the localized element, then "".
            characters.Add(new ShowcaseCharacter(id, Loc(tile, "name") ?? id,
                                                 Str(tile, "elementKey") ?? Loc(tile, "element") ?? "",
                                                 Int(tile, "level") ?? 0, SafeHttps(icon), talents));
        }
        return new ShowcaseRoster { Uid = uid ?? "", Day = day ?? "", ReadAt = readAt, Characters = characters };
    }

    /// <summary>The only read failure that overrides a cache: the Calculator's 404
    /// <c>unknown_uid</c>. Anything else, including a throttle and a transport error, preserves it.</summary>
    public static bool IsUnknownUidAnswer(int status, string body)
    {
        // Cheap checks run before any parsing: only a non-empty 404 body of at most 64 KiB is
        // inspected.
        if (status != 404 || string.IsNullOrEmpty(body) || body.Length > 64 * 1024) return false;
        using JsonDocument doc = ParseRoot(body);
        // The match is exact, so "Unknown_UID" or a non-string error field does not count.
        return doc != null && Str(doc.RootElement, "error") == "unknown_uid";
    }

    /// <summary>The cache file the driver reads back on launch; schema-versioned so an old one reads absent.</summary>
    public string ToCacheJson() => JsonSerializer.Serialize(new CacheFile
    {
        Schema = CacheSchema,
        Uid = Uid,
        Day = Day,
        Read = ReadAt,
        Characters = Characters.Select(c => new CacheChar
        {
            Id = c.Id,
            Name = c.Name,
            Element = c.Element,
            Level = c.Level,
            Icon = c.Icon,
            Talents = c.Talents.Select(t => new CacheTalent { Kind = t.Kind, Short = t.Short, Level = t.Level, Bonus = t.Bonus }).ToList()
        }).ToList()
    });

    /// <summary>
    /// Returns null when the uid differs, so a cache written for another account reads as absent.
    /// Icons pass through SafeHttps again on the way in.
    /// </summary>
    public static ShowcaseRoster FromCache(string json, string uid)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxBytes) return null;
        try
        {
            CacheFile file = JsonSerializer.Deserialize<CacheFile>(json);
            // A null file means the JSON literal null, which must not become an empty roster.
            if (file == null || file.Schema != CacheSchema || file.Uid != uid || file.Characters == null) return null;
            // Entries with a null or empty id are dropped, names fall back to the id, and a null
            // talent list becomes empty.
            return new ShowcaseRoster
            {
                Uid = file.Uid,
                Day = file.Day ?? "",
                ReadAt = file.Read,
                Characters = file.Characters
                    .Where(c => !string.IsNullOrEmpty(c?.Id))
                    .Select(c => new ShowcaseCharacter(c.Id, c.Name ?? c.Id, c.Element ?? "", c.Level,
                                                       SafeHttps(c.Icon),
                                                       (c.Talents ?? new List<CacheTalent>())
                                                           .Where(t => !string.IsNullOrEmpty(t?.Kind))
                                                           .Select(t => new KeptTalent(t.Kind, t.Short ?? "", t.Level, t.Bonus))
                                                           .ToList()))
                    .ToList()
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Parse a bounded JSON root, or null when the text is empty, larger than
    /// <see cref="MaxBytes"/>, nested deeper than 64 levels or not JSON.</summary>
    private static JsonDocument ParseRoot(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxBytes) return null;
        // The caller owns the returned document and disposes it. A parse error at any depth,
        // including the 64-level limit, is caught and read as null.
        try { return JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 64 }); }
        catch (JsonException) { return null; }
    }

    /// <summary>Pass one absolute HTTPS URL of at most 500 characters through; null for anything else.</summary>
    private static string SafeHttps(string url) =>
        url != null && url.Length <= 500
        && Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps
        ? url
        : null;

    /// <summary>
    /// Returns an empty sequence when e is not an object or the property is not an array, so
    /// callers can enumerate without checks.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v)
        && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : System.Linq.Enumerable.Empty<JsonElement>();

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string Loc(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out JsonElement v)) return null;
        // Accepts both a plain string and a localized object: {"name":"Amber"} and
        // {"name":{"en":"Amber"}} both give "Amber", and any other shape gives null.
        return v.ValueKind == JsonValueKind.String ? v.GetString() : Str(v, "en");
    }

    /// <summary>
    /// TryGetInt32 fails for 2.5 or 3000000000, so both read as null.
    /// </summary>
    private static int? Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v)
        && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : (int?)null;

    /// <summary>
    /// The JsonPropertyName values are the on-disk format. Renaming one needs a CacheSchema bump,
    /// or old files will deserialize with that field empty.
    /// </summary>
    private sealed class CacheFile
    {
        [JsonPropertyName("schema")] public int Schema { get; set; }
        [JsonPropertyName("uid")] public string Uid { get; set; }
        [JsonPropertyName("day")] public string Day { get; set; }
        /// <summary>
        /// When "read" is missing from the file, ReadAt is left as default(DateTimeOffset).
        /// </summary>
        [JsonPropertyName("read")] public DateTimeOffset Read { get; set; }
        [JsonPropertyName("characters")] public List<CacheChar> Characters { get; set; }
    }

    private sealed class CacheChar
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("element")] public string Element { get; set; }
        /// <summary>
        /// A missing level deserializes as 0, the same fallback FromApi uses.
        /// </summary>
        [JsonPropertyName("level")] public int Level { get; set; }
        [JsonPropertyName("icon")] public string Icon { get; set; }
        [JsonPropertyName("talents")] public List<CacheTalent> Talents { get; set; }
    }

    private sealed class CacheTalent
    {
        [JsonPropertyName("kind")] public string Kind { get; set; }
        [JsonPropertyName("short")] public string Short { get; set; }
        [JsonPropertyName("level")] public int Level { get; set; }
        [JsonPropertyName("bonus")] public int Bonus { get; set; }
    }
}
