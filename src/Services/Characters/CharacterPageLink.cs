using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace GI_Subtitles.Services.Characters;

/// <summary>Links to the site's per-character pages.</summary>
public static class CharacterPageLink
{
    public const string Site = "https://character-guide.example";

    private static readonly Regex ValidSlug = new("^[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex NotSlug = new("[^a-z0-9]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // The site's own canonical paths: /<section>/<game>/<character>/, in either site language.
    private static readonly Regex PagePath = new(@"^/(?:pl/postacie|characters)/([a-z0-9-]+)/([a-z0-9-]+)/?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>True for lowercase letters and digits in hyphen-separated runs.</summary>
    public static bool IsValidSlug(string? slug) => !string.IsNullOrEmpty(slug) && ValidSlug.IsMatch(slug);

    /// <summary>
    /// Slugs are assigned once per catalog instance and dropped with it, so a changed catalog must
    /// be a new object to get fresh slugs.
    /// </summary>
    private static readonly ConditionalWeakTable<CharacterCatalog, IReadOnlyDictionary<string, string>> SlugsByCatalog = new();

    /// <summary>
    /// Returns "" when nothing slug-like survives, as for a null name or one made only of symbols;
    /// callers treat "" as "no slug".
    /// </summary>
    public static string Slugify(string name)
    {
        // "&" reads as "and"; accents are split off and dropped.
        var folded = (name ?? "").Replace("&", " and ").Normalize(NormalizationForm.FormKD);
        var plain = new StringBuilder(folded.Length);
        foreach (var ch in folded)
        {
            // FormKD splits "é" into "e" plus U+0301, so dropping this range keeps the base
            // letter.
            if (ch is >= '\u0300' and <= '\u036f') { continue; } // combining marks left over from the decomposition
            switch (ch)
            {
                // These letters have no decomposition, so FormKD leaves them whole and they are
                // mapped by hand.
                case 'Ł' or 'ł': plain.Append('l'); continue;
                case 'Ø' or 'ø': plain.Append('o'); continue;
                case 'Æ' or 'æ': plain.Append("ae"); continue;
                case 'ß': plain.Append("ss"); continue;
                default: plain.Append(ch); continue;
            }
        }
        // Every run of other characters becomes one hyphen and edge hyphens are trimmed, so "Hu
        // Tao & Co." gives "hu-tao-and-co".
        return NotSlug.Replace(plain.ToString().ToLowerInvariant(), "-").Trim('-');
    }

    /// <summary>
    /// One unique slug per character id, given out in id order: the first holder of a name gets it plain,
    /// later ones get the first free of weapon, element, weapon and element, or id appended, then a number.
    /// </summary>
    public static IReadOnlyDictionary<string, string> AssignSlugs(IEnumerable<CharacterRecord> characters)
    {
        var ordered = (characters ?? Enumerable.Empty<CharacterRecord>()).Where(c => c is not null).ToList();
        // Sorting first keeps assignment stable across input orders: the lowest id always keeps
        // the plain name.
        ordered.Sort(IdOrder);

        // A list beside the dictionary keeps groups in the order their first member appeared,
        // which the dictionary alone does not promise.
        var groups = new List<KeyValuePair<string, List<CharacterRecord>>>();
        var byName = new Dictionary<string, List<CharacterRecord>>(StringComparer.Ordinal);
        foreach (var c in ordered)
        {
            var name = Slugify(c.Name);
            // A name that slugifies to nothing falls back to the id, e.g. "character-10000002".
            var baseSlug = name.Length > 0 ? name : "character-" + Slugify(c.Id ?? "");
            if (!byName.TryGetValue(baseSlug, out var held))
            {
                byName[baseSlug] = held = new();
                groups.Add(new(baseSlug, held));
            }
            held.Add(c);
        }

        var taken = new HashSet<string>(StringComparer.Ordinal);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var group in groups)
        {
            var baseSlug = group.Key;
            for (var i = 0; i < group.Value.Count; i++)
            {
                var c = group.Value[i];
                // A suffix whose part slugified to "" leaves a trailing hyphen, so such candidates
                // are skipped.
                var chosen = (i == 0 ? new[] { baseSlug } : new[]
                    {
                        baseSlug + "-" + Slugify(c.WeaponType),
                        baseSlug + "-" + Slugify(c.Element),
                        baseSlug + "-" + Slugify(c.WeaponType) + "-" + Slugify(c.Element),
                        baseSlug + "-" + Slugify(c.Id ?? ""),
                    })
                    .FirstOrDefault(s => s.Length > 0 && !s.EndsWith("-", StringComparison.Ordinal) && !taken.Contains(s));
                // Only reached when every candidate was empty or taken; counts from 2 until a free
                // "<base>-n" is found, and always ends since taken is finite.
                for (var n = 2; chosen is null; n++)
                {
                    if (!taken.Contains($"{baseSlug}-{n}")) { chosen = $"{baseSlug}-{n}"; }
                }
                taken.Add(chosen);
                // Records without an id share the "" key, so the last of them wins.
                result[c.Id ?? ""] = chosen;
            }
        }
        return result;
    }

    private static int IdOrder(CharacterRecord a, CharacterRecord b)
    {
        var aNum = double.TryParse(a.Id, NumberStyles.Float, CultureInfo.InvariantCulture, out var an);
        var bNum = double.TryParse(b.Id, NumberStyles.Float, CultureInfo.InvariantCulture, out var bn);
        // Numeric ids compare by value, so "9" sorts before "10"; equal or non-numeric ids fall
        // back to ordinal text order.
        if (aNum && bNum && an != bn) { return an < bn ? -1 : 1; }
        return string.CompareOrdinal(a.Id ?? "", b.Id ?? "");
    }

    /// <summary>
    /// Only https on the site's host or a subdomain counts; the dot check keeps a host like
    /// "evilcharacter-guide.example" out.
    /// </summary>
    public static bool IsSitePage(string? url) =>
        Uri.TryCreate(url ?? "", UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && (uri.Host == "character-guide.example" || uri.Host.EndsWith(".character-guide.example", StringComparison.Ordinal));

    /// <summary>Reads the game and character slugs from a character page URL on the site.</summary>
    public static bool TryParsePageUrl(string? url, out string gameSlug, out string characterSlug)
    {
        gameSlug = characterSlug = "";
        if (!IsSitePage(url)) { return false; }
        // TryCreate succeeded inside IsSitePage, so this constructor cannot throw here.
        var match = PagePath.Match(new Uri(url!).AbsolutePath);
        if (!match.Success || !IsValidSlug(match.Groups[2].Value) || !IsValidSlug(match.Groups[1].Value))
        {
            return false;
        }
        gameSlug = match.Groups[1].Value;
        characterSlug = match.Groups[2].Value;
        return true;
    }

    /// <summary>
    /// A character page URL from the record's own page link when it points at the site, else from the
    /// game and the character's slug, else the game's hub searched by name; "" when no game is known.
    /// </summary>
    public static string For(CharacterRecord? record, CharacterCatalog? catalog, string uiLanguage)
    {
        if (record is null) { return ""; }
        var gameSlug = GameSlug(catalog?.Game);
        // A parsed site link is rebuilt in the current UI language rather than returned as stored.
        if (TryParsePageUrl(record.PageUrl, out var parsedGame, out var parsedChar)) { return PageUrl(parsedGame, parsedChar, uiLanguage); }
        if (IsSitePage(record.PageUrl)) { return record.PageUrl!; } // any other site URL passes through
        if (gameSlug.Length == 0) { return ""; }

        var slug = SlugFor(record, catalog);
        return slug.Length > 0 ? PageUrl(gameSlug, slug, uiLanguage) : HubUrl(gameSlug, record.Name, uiLanguage);
    }

    /// <summary>The record's own slug, else the catalog's collision-aware one, else the plain name; "" when unreachable.</summary>
    public static string SlugFor(CharacterRecord? record, CharacterCatalog? catalog)
    {
        if (record is null) { return ""; }
        if (IsValidSlug(record.Slug)) { return record.Slug!; }
        // Without a catalog there is nothing to collide with, so the plain name slug is used.
        if (catalog is null || catalog.Characters.Count == 0) { return Fallback(record); }
        return SlugsByCatalog.GetValue(catalog, c => AssignSlugs(c.Characters)).TryGetValue(record.Id ?? "", out var slug)
            ? slug : Fallback(record);
    }

    private static string Fallback(CharacterRecord record)
    {
        var slug = Slugify(record.Name);
        return slug.Length > 0 ? slug : Slugify(record.Id ?? "");
    }

    public static string GameSlug(string? game) => (game ?? "").Trim().ToLowerInvariant() switch
    {
        "genshin" => "genshin-impact",
        "starrail" or "hsr" => "honkai-star-rail",
        "zzz" or "zenless" => "zenless-zone-zero",
        "wuwa" => "wuthering-waves",
        _ => "",
    };

    /// <summary>
    /// Matches "pl", "pl-PL" and any case; null is not Polish.
    /// </summary>
    public static bool IsPolish(string? uiLanguage) => uiLanguage?.StartsWith("pl", StringComparison.OrdinalIgnoreCase) is true;

    public static string PageUrl(string gameSlug, string characterSlug, string uiLanguage) =>
        !string.IsNullOrEmpty(gameSlug) && !string.IsNullOrEmpty(characterSlug) ? $"{Site}/{Section(uiLanguage)}/{gameSlug}/{characterSlug}/" : "";

    /// <summary>The site's /&lt;section&gt;/&lt;game&gt;/ hub; a name becomes its ?q= search.</summary>
    public static string HubUrl(string gameSlug, string? name, string uiLanguage) =>
        !string.IsNullOrEmpty(gameSlug) ? $"{Site}/{Section(uiLanguage)}/{gameSlug}/" +
            (string.IsNullOrWhiteSpace(name) ? "" : "?q=" + Uri.EscapeDataString(name)) : "";

    private static string Section(string? uiLanguage) => IsPolish(uiLanguage) ? "pl/postacie" : "characters";
}
