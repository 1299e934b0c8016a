namespace GI_Subtitles.Services.Characters;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The markers written after a move's name: the rank that unlocks it, such as "(C1)", or the
/// game's short name for its kind, such as "(E)".
/// </summary>
public static class SkillMarkers
{
    /// <summary>
    /// The letter of a rank kind, empty for any other kind.
    /// </summary>
    public static string RankLetterOfKind(string kind) =>
        kind != null && RankKindLetters.TryGetValue(kind, out var l) ? l : "";

    /// <summary>
    /// Whether a kind is one of the four rank kinds.
    /// </summary>
    public static bool IsRankKind(string kind) => RankLetterOfKind(kind).Length > 0;

    /// <summary>
    /// The marker a move carries, empty for none. A rank kind is marked with its letter and
    /// the rank, and only when the rank is above zero; any other kind with the game's short
    /// name for it, unless the move's English name already begins with its type.
    /// </summary>
    public static string For(string game, string kind, int rank = 0, string englishName = null)
    {
        // The kind is put in lower case because Label matches exact lower-case pairs; the rank
        // letter lookup ignores case anyway.
        var k = (kind ?? "").ToLowerInvariant();
        var letter = RankLetterOfKind(k);
        // A rank kind at rank 0 or below gets no marker at all and never falls through to a kind
        // label.
        if (letter.Length > 0)
            return rank > 0 ? "(" + letter + rank + ")" : "";
        var label = Label((game ?? "").ToLowerInvariant(), k);
        // A name that already states its type, such as "Basic Attack: Strike", drops the "(Basic)"
        // marker.
        return label.Length > 0 && !NamesItsType(englishName)
            ? "(" + label + ")" : "";
    }

    // The short name each game uses for a move's kind; none for a kind a game does not mark.
    static string Label(string game, string kind) => (game, kind) switch
    {
        ("genshin", "basic") => "Atak",
        ("genshin", "skill") => "E",
        ("genshin", "ultimate") => "Q",
        ("starrail", "basic") => "Basic",
        ("starrail", "skill") => "Skill",
        ("starrail", "ultimate") => "Ult",
        ("starrail", "talent") => "Talent",
        ("starrail", "technique") => "Technique",
        ("zzz", "basic") => "Basic",
        ("zzz", "special") => "Special",
        ("zzz", "dodge") => "Dodge",
        ("zzz", "chain") => "Chain",
        ("zzz", "assist") => "Assist",
        ("wuwa", "basic") => "Basic",
        ("wuwa", "skill") => "Skill",
        ("wuwa", "liberation") => "Liberation",
        ("wuwa", "forte") => "Forte",
        ("wuwa", "intro") => "Intro",
        ("wuwa", "outro") => "Outro",
        ("wuwa", "tune_break") => "Tune Break",
        _ => "",
    };

    // Whether a name already states its type before a colon, as in "Basic Attack: ...".
    static bool NamesItsType(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        var cut = name.IndexOf(": ", StringComparison.Ordinal);
        // The colon must come within the first 28 characters, so a long sentence with a colon
        // later on is not read as a type heading.
        if (cut <= 0 || cut > 28) return false;
        var head = name[..cut];
        return TypeWords.Any(w => head.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    static readonly string[] TypeWords =
    {
        "Attack", "Ultimate", "Dodge", "Dash", "Assist", "Counter",
        "Passive", "Ability", "Technique", "Talent", "Tune Break",
    };

    /// <summary>Each skill's marker, its rank counted per kind; a skill of another variant
    /// gets none.</summary>
    public static string[] ForRecord(string game, IReadOnlyList<CharacterSkill> skills, string variant)
    {
        // A null list gives an empty array; markers keep the same index as the skills.
        var glyph = new string[skills?.Count ?? 0];
        var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < glyph.Length; i++)
        {
            var s = skills[i];
            // A skill with a variant other than the one asked for gets an empty marker and is not
            // counted, so ranks run on within the chosen variant alone.
            if (s.Variant.Length > 0 && s.Variant != (variant ?? "")) { glyph[i] = ""; continue; }
            rank.TryGetValue(s.Kind ?? "", out var n);
            // The count runs per kind and starts at 1: the third constellation found gets "(C3)".
            rank[s.Kind ?? ""] = ++n;
            glyph[i] = For(game, s.Kind, n, s.Name);
        }
        return glyph;
    }

    /// <summary>The letter a game's rank markers are written with, which is the letter of its
    /// rank-tiering kind.</summary>
    public static string RankLetter(string game) => (game ?? "").ToLowerInvariant() switch
    {
        "genshin" => "C",
        "starrail" => "E",
        "zzz" => "M",
        "wuwa" => "S",
        _ => "",
    };

    /// <summary>The full glyph for one rank: "C3", "E0", "M6".</summary>
    public static string RankLabel(string game, int rank)
    {
        var letter = RankLetter(game);
        // Ranks outside 0 to 6, or a game that is not known, give empty.
        return letter.Length > 0 && rank is >= 0 and <= CharacterCatalog.MaxRank ? letter + rank : "";
    }

    /// <summary>A move's name with its glyph appended the way a name is written anywhere:
    /// "Zone of Stasis (C3)". Without a glyph or a name, the name alone.</summary>
    public static string WithMarker(string name, string marker)
    {
        // A null name gives empty even when there is a marker.
        return string.IsNullOrEmpty(marker) || string.IsNullOrEmpty(name)
            ? name ?? "" : name + " " + marker;
    }

    /// <summary>
    /// Appends each referenced move's marker after its name wherever the text mentions it:
    /// longest names first, whole words only, skipping the entry itself and names already
    /// followed by a marker.
    /// </summary>
    public static string Annotate(string text, IReadOnlyList<SkillReference> references, int self = -1)
    {
        if (string.IsNullOrEmpty(text) || references == null || references.Count == 0)
            return text ?? "";
        // Names shorter than 4 characters are skipped so that short words are not marked; the
        // longest come first so "Frost Storm" wins over "Frost".
        var candidates = from r in references
                         where r.Index != self && r.Name.Length >= 4 && r.Marker.Length > 0
                         orderby r.Name.Length descending
                         select r;
        var named = candidates.ToList();
        if (named.Count == 0) return text;

        System.Text.StringBuilder b = null;
        int emitted = 0;
        for (int i = 0; i < text.Length; i++)
        {
            // A match may only begin at a word start, so a name inside another word is never
            // marked.
            if (i > 0 && char.IsLetterOrDigit(text[i - 1])) continue;
            foreach (var r in named)
            {
                // Comparison is ordinal and case-sensitive, so a name written in other case is
                // left alone.
                if (text[i] != r.Name[0]) continue;
                if (string.CompareOrdinal(text, i, r.Name, 0, r.Name.Length) != 0) continue;
                int after = i + r.Name.Length;
                // A following letter, digit or apostrophe, such as "Blade's", means a different
                // word and is not marked.
                if (after < text.Length && (char.IsLetterOrDigit(text[after]) ||
                                            text[after] == '\'' || text[after] == '\u2019')) continue;
                // A name already followed by "(" after any spaces keeps its marker, so running the
                // text through twice does not add a second one.
                if (!AlreadyMarked(text, after))
                {
                    // The builder is made only on the first change, so unchanged text comes back
                    // as the same string.
                    b ??= new System.Text.StringBuilder(text.Length + 32);
                    b.Append(text, emitted, after - emitted).Append(' ').Append(r.Marker);
                    emitted = after;
                }
                // The scan jumps past a match even when it is already marked, so a shorter name
                // inside it is never marked.
                i = after - 1;
                break;
            }
        }
        return b == null ? text : b.Append(text, emitted, text.Length - emitted).ToString();
    }

    static bool AlreadyMarked(string text, int at)
    {
        while (at < text.Length && text[at] == ' ') at++;
        return at < text.Length && text[at] == '(';
    }

    /// <summary>
    /// The letter each rank kind is written with.
    /// </summary>
    static readonly Dictionary<string, string> RankKindLetters = new(StringComparer.OrdinalIgnoreCase)
    {
        ["constellation"] = "C",
        ["eidolon"] = "E",
        ["mindscape"] = "M",
        ["sequence"] = "S",
    };
}
