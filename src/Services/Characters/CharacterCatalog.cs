/*
 * Turns one game's character catalog, read from a JSON stream, into lookup data: characters, gear
 * sets, weapons, stat names with their short forms, and per-role icon sources. Load enforces the
 * size cap and parses the stream, then FromRoot checks schema and game before reading each section
 * through small accessors that turn missing or mistyped fields into "", 0 or empty lists instead
 * of throwing. Record-level readers return null to reject a record, and Safe turns a narrow set of
 * exceptions into that same null, so one bad record, rotation or step is lost while its siblings
 * survive. Any document-level failure, such as an unreadable stream, bad JSON, or the wrong schema
 * or game, yields the shared Empty catalog. Afterwards Find resolves character ids, and IconUrl
 * joins a document-supplied https base and extension with a checked icon name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using GI_Subtitles.Common;

namespace GI_Subtitles.Services.Characters;

/// <summary>
/// The character catalog: one JSON document (schema 1) holding the
/// characters, gear sets, weapons and stats of one game. Every reader
/// defends against missing fields, and a malformed record is skipped alone.
/// </summary>
public sealed class CharacterCatalog
{
    /// <summary>
    /// FromRoot checks this through Int, so a "schema" given as the string "1" is accepted as well
    /// as the number 1. Any other value, or no value at all, gives Empty.
    /// </summary>
    public const int SupportedSchema = 1;

    /// <summary>Hard cap on a catalog document, checked before it is read.</summary>
    public const long MaxBytes = 64L * 1024 * 1024;

    // Structural caps on what a catalog may carry.
    public const int MaxStatGoals = 6;
    public const int MaxRank = 6;
    /// <summary>
    /// Counts only rotations that pass validation. ReadRotations stops reading once this many have
    /// been kept.
    /// </summary>
    public const int MaxRotations = 2;
    /// <summary>
    /// A rotation with zero steps or more than this many is dropped whole, before any of its steps
    /// is read.
    /// </summary>
    public const int MaxRotationSteps = 24;
    public const int MaxStepActions = 12;
    /// <summary>
    /// Bounds an action's "n" repeat count. When "n" is absent or null, the count is 1.
    /// </summary>
    public const int MaxActionCount = 20;
    /// <summary>
    /// This bound is shared: both a rotation's variant label and a stat goal's stat name are
    /// limited to this many characters, measured after Squash or Trim.
    /// </summary>
    public const int MaxVariantLength = 64;
    /// <summary>
    /// Applies to a combo note's length after Squash. A longer note is skipped without dropping its
    /// rotation.
    /// </summary>
    public const int MaxComboLength = 300;
    /// <summary>
    /// A step whose squashed note exceeds this is rejected, and the whole rotation goes with it.
    /// </summary>
    public const int MaxStepNoteLength = 80;

    /// <summary>
    /// Ordinal, case-sensitive index over Characters, used by Find and filled once in the
    /// constructor.
    /// </summary>
    private readonly Dictionary<string, CharacterRecord> _byId;

    public string Game { get; }
    public string GameVersion { get; }
    public IReadOnlyList<CharacterRecord> Characters { get; }
    public IReadOnlyDictionary<string, GearSet> Sets { get; }
    public IReadOnlyDictionary<string, GameWeapon> Weapons { get; }
    public IReadOnlyDictionary<string, string> Stats { get; }

    /// <summary>
    /// Only characters are counted, so a document with sets and weapons but no valid character
    /// still counts as empty.
    /// </summary>
    public bool IsEmpty => Characters.Count == 0;

    /// <summary>
    /// The stat display shortener: long stat name → short form ("Energy
    /// Recharge" → "ER"). Keys are a subset of `Stats`. Empty when the
    /// document has no such section; consumers then use the full name.
    /// </summary>
    public IReadOnlyDictionary<string, string> StatsShort { get; private set; } = new Dictionary<string, string>();

    /// <summary>Per-role icon base URL + file extension; a role the document
    /// does not provide is simply absent from this map.</summary>
    private Dictionary<IconKind, (string Base, string Ext)> _icons = new();

    private CharacterCatalog(string game, string version,
        IReadOnlyList<CharacterRecord> characters,
        IReadOnlyDictionary<string, GearSet> sets,
        IReadOnlyDictionary<string, GameWeapon> weapons,
        IReadOnlyDictionary<string, string> stats)
    {
        Game = game; GameVersion = version; Characters = characters;
        Sets = sets; Weapons = weapons; Stats = stats;
        _byId = new Dictionary<string, CharacterRecord>(StringComparer.Ordinal);
        // TryAdd keeps the first record for a repeated id. Both records stay in Characters, but
        // Find returns the earlier one.
        foreach (var c in characters)
            _byId.TryAdd(c.Id, c);
    }

    /// <summary>
    /// Shared fallback for every document-level failure. It has no icon sources and no short stats,
    /// so IconUrl returns null and StatsShort is empty.
    /// </summary>
    public static readonly CharacterCatalog Empty = new("", "", Array.Empty<CharacterRecord>(),
        new Dictionary<string, GearSet>(), new Dictionary<string, GameWeapon>(),
        new Dictionary<string, string>());

    /// <summary>Unknown ids return null — an unknown character reference never
    /// crashes anything.</summary>
    public CharacterRecord Find(string id)
        => id != null && _byId.TryGetValue(id, out var c) ? c : null;

    /// <summary>Icon URL: base + the record's bare icon name + the document's
    /// extension. Null for an empty name, an unsafe name, or a role the
    /// document does not provide.</summary>
    private static readonly System.Text.RegularExpressions.Regex SafeIcon =
        new("^[A-Za-z0-9_\\-./&]{1,160}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public string IconUrl(IconKind kind, string icon)
    {
        // The name is checked before the role lookup. ".." is rejected even though a single dot is
        // allowed, so "a/../b" fails while "a/b.c" passes. Spaces, "?" and "#" fail the pattern,
        // as does any name longer than 160 characters.
        if (string.IsNullOrEmpty(icon) || icon.Contains("..") || !SafeIcon.IsMatch(icon))
            return null;
        if (!_icons.TryGetValue(kind, out var src)) return null;
        // Plain concatenation: with base B and extension ".png", icon "Foo" yields B + "Foo.png".
        // An undeclared extension is empty, so the name is used as it stands.
        return src.Base + icon + src.Ext;
    }

    public static CharacterCatalog Load(Stream stream, string expectedGame)
    {
        if (stream == null) return Empty;
        try
        {
            // Refuse to read a document over the cap rather than materialise
            // it, and degrade to Empty
            long length = stream.CanSeek ? stream.Length : MaxBytes;
            // For a stream that cannot seek, the length is taken as MaxBytes, which is not over
            // the cap, so parsing goes ahead.
            if (length > MaxBytes)
            {
                Logger.Log.Warn($"Character data is {length} bytes, over the {MaxBytes} cap; ignored.");
                return Empty;
            }
            // MaxDepth 64 turns deeper nesting into a JsonException, which the catch below
            // handles. The document is disposed when Load returns, and FromRoot copies values into
            // strings, numbers and lists before that, so nothing built here keeps a JsonElement.
            using var doc = JsonDocument.Parse(stream,
                new JsonDocumentOptions { MaxDepth = 64 });
            return FromRoot(doc.RootElement, expectedGame);
        }
        catch (Exception e) when (e is JsonException or IOException or InvalidOperationException
                                       or ArgumentException or NotSupportedException)
        {
            // Only the exception types listed above become Empty; any other exception propagates
            // to the caller.
            Logger.Log.Warn("Character data unreadable: " + e.Message);
            return Empty;
        }
    }

    /// <summary>Unknown schema or game → Empty; a malformed record is skipped
    /// alone.</summary>
    private static CharacterCatalog FromRoot(JsonElement root, string expectedGame)
    {
        // A root that is not an object, such as a top-level array, is rejected before any field is
        // read.
        if (root.ValueKind != JsonValueKind.Object) return Empty;
        if (Int(root, "schema") != SupportedSchema) return Empty;
        var game = Str(root, "game");
        // A null or empty expectedGame skips this check. Otherwise the comparison ignores case, so
        // "X" matches "x".
        if (!string.IsNullOrEmpty(expectedGame)
            && !string.Equals(game, expectedGame, StringComparison.OrdinalIgnoreCase))
        {
            Logger.Log.Warn($"Character data is for \"{game}\", expected \"{expectedGame}\"; ignored.");
            return Empty;
        }

        var stats = new Dictionary<string, string>(StringComparer.Ordinal);
        // Non-string stat values are skipped. A name repeated in the JSON overwrites the earlier
        // value.
        foreach (var s in Members(root, "stats"))
            if (s.Value.ValueKind == JsonValueKind.String)
                stats[s.Name] = s.Value.GetString();

        var sets = new Dictionary<string, GearSet>(StringComparer.Ordinal);
        foreach (var p in Members(root, "sets"))
        {
            // Safe turns a set whose read throws into null, the same result as a nameless set, so
            // only that entry is lost. The key is the JSON member name, not the set's "name"
            // field.
            var set = Safe(() => ReadSet(p.Value));
            if (set != null) sets[p.Name] = set;
        }
        var weapons = new Dictionary<string, GameWeapon>(StringComparer.Ordinal);
        foreach (var p in Members(root, "weapons"))
        {
            // Same pattern as sets: entries are keyed by member name, and a failed or nameless
            // weapon is left out.
            var gw = Safe(() => ReadWeapon(p.Value));
            if (gw != null) weapons[p.Name] = gw;
        }

        var list = new List<CharacterRecord>();
        int skipped = 0;
        foreach (var c in Items(root, "characters"))
        {
            // Each rejected character, whether ReadCharacter returned null or Safe caught an
            // exception, adds one to skipped. Sets and weapons are dropped without being counted.
            var rec = Safe(() => ReadCharacter(c));
            if (rec != null) list.Add(rec); else skipped++;
        }
        if (skipped > 0)
            Logger.Log.Warn($"Character data: skipped {skipped} malformed record(s).");
        var cat = new CharacterCatalog(
            game, Str(root, "game_version"), list, sets, weapons, stats);
        // Icon sources and short stats are set after construction, because ReadStatsShort needs
        // the finished stats map to filter its keys.
        cat._icons = ReadIconSources(root);
        cat.StatsShort = ReadStatsShort(root, stats);
        return cat;
    }

    /// <summary>The stat display shortener. Only keys present in `Stats` are
    /// kept, and each value must have the `ShortStat` shape; anything else is
    /// skipped alone.</summary>
    private static Dictionary<string, string> ReadStatsShort(
        JsonElement root, Dictionary<string, string> stats)
    {
        var shorts = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each entry must pass three gates: its key must already be in stats (exact ordinal
        // match), its value must be a string, and that value must match ShortStat. For example,
        // "ER" is kept for a known long name, while "ER!" is rejected. The pattern ends in \z, so
        // a trailing newline also fails.
        foreach (var m in Members(root, "stats_short"))
            if (stats.ContainsKey(m.Name) && m.Value.ValueKind == JsonValueKind.String
                && ShortStat.IsMatch(m.Value.GetString() ?? ""))
                shorts[m.Name] = m.Value.GetString();
        return shorts;
    }

    /// <summary>The shape a short stat value must take: a letter, then 0-23
    /// more letters, spaces, dots or hyphens, then an optional "%".</summary>
    private static readonly System.Text.RegularExpressions.Regex ShortStat = new(
        @"^[A-Za-z][A-Za-z .-]{0,23}%?\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Icon sources: each role's base lives under `icon_base` with its
    /// extension under `icon_ext`. The base must be an absolute https URL, so
    /// the document cannot redirect icon fetches anywhere else.</summary>
    private static Dictionary<IconKind, (string Base, string Ext)> ReadIconSources(JsonElement root)
    {
        // Without an icon_base object there are no icon sources at all, and IconUrl then returns
        // null for every role.
        var map = new Dictionary<IconKind, (string, string)>();
        if (!root.TryGetProperty("icon_base", out var b)
            || b.ValueKind != JsonValueKind.Object) return map;
        // If icon_ext is missing, the out value is a default JsonElement whose ValueKind is
        // Undefined, so every extension below reads as "".
        root.TryGetProperty("icon_ext", out var ext);
        // Only these six roles are read; any other key under icon_base is ignored.
        foreach (var (kind, key) in new[] {
            (IconKind.Character, "character"), (IconKind.Weapon, "weapon"),
            (IconKind.Set, "set"), (IconKind.Material, "material"),
            (IconKind.Splash, "splash"), (IconKind.Skill, "skill") })
        {
            string url = Str(b, key);
            // A role whose base is missing, relative or not https is skipped, so that role stays
            // absent from the map.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)
                || u.Scheme != Uri.UriSchemeHttps) continue;
            // An extension the document does not declare stays empty; a
            // declared one must match the bounded file-extension rule, so it
            // cannot smuggle a path or query in.
            string e = ext.ValueKind == JsonValueKind.Object ? Str(ext, key) : "";
            // A declared extension must be a dot followed by 2 to 5 letters or digits, such as
            // ".png" or ".webp". Values like ".png?x" or "png" drop the whole role, not just the
            // extension.
            if (e.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(e, @"^\.[A-Za-z0-9]{2,5}$"))
                continue;

            map[kind] = (url, e);
        }
        return map;
    }

    private static CharacterRecord ReadCharacter(JsonElement e)
    {
        // Str yields "" for a non-string id, which lets the numeric fallback run. A numeric id 42
        // becomes "42", and 4.20 keeps its raw text "4.20".
        var id = Str(e, "id");
        // a numeric id is taken as its raw text
        if (id.Length == 0 && e.TryGetProperty("id", out var rawId)
            && rawId.ValueKind == JsonValueKind.Number) id = rawId.GetRawText();
        string name = Str(e, "name");
        // Id and name are the only required fields. Without either, the record is rejected and
        // counted as skipped.
        if (id.Length == 0 || name.Length == 0) return null;
        var skills = new List<CharacterSkill>();
        foreach (var s in Items(e, "skills"))
        {
            string n = Str(s, "name");
            // A skill without a name is skipped, and the character's other skills are kept.
            if (n.Length == 0) continue;
            skills.Add(new CharacterSkill
            {
                Kind = Str(s, "kind"),
                Name = n,
                Icon = Str(s, "icon"),
                Variant = Str(s, "variant"),
                Short = Text(s, "short"),
                Description = Text(s, "desc")
            });
        }
        // ReadBuild is not wrapped in Safe, so any exception it raises reaches the Safe around
        // ReadCharacter and rejects the whole character. ReadAi and ReadMaterials, by contrast,
        // fail alone.
        CharacterBuild build = ReadBuild(e);

        CharacterAi ai = Safe(() => ReadAi(e));
        // PageUrl tries "page_url" first, then "pageUrl", keeping the first value that
        // CharacterPageLink.IsSitePage accepts, or "" if neither passes. ReleaseVersion must be
        // one to three dot-separated groups of one or two digits, otherwise it is "".
        return new CharacterRecord
        {
            Id = id,
            Name = name,
            Icon = Str(e, "icon"),
            Splash = Str(e, "splash"),
            Rarity = Int(e, "rarity"),
            Element = Str(e, "element"),
            WeaponType = Str(e, "weapon_type"),
            Role = Text(e, "role"),
            Skills = skills,
            Build = build,
            Ai = ai,
            DefaultVariant = Str(e, "default_variant"),
            Materials = Safe(() => ReadMaterials(e)),
            Leveling = Ints(e, "leveling"),
            Links = ReadLinks(e),
            // an invalid slug or page URL is dropped, never carried
            Slug = CharacterPageLink.IsValidSlug(Str(e, "slug")) ? Str(e, "slug") : "",
            PageUrl = new[] { Str(e, "page_url"), Str(e, "pageUrl") }
                .FirstOrDefault(CharacterPageLink.IsSitePage) ?? "",
            // an unparseable date is simply no release date
            ReleaseDate = ReleaseDay(Str(e, "release_date")),
            ReleaseVersion =
                System.Text.RegularExpressions.Regex.IsMatch(
                    Str(e, "release_version"), @"^\d{1,2}(\.\d{1,2}){0,2}$")
                    ? Str(e, "release_version") : ""
        };
    }

    /// <summary>The curated `ai` object: guides keyed by language, the build,
    /// the priority block, the image, teams and stat goals. Null when none of
    /// them is present.</summary>
    private static CharacterAi ReadAi(JsonElement e)
    {
        // An "ai" member that is absent or not an object reads as null.
        if (!e.TryGetProperty("ai", out var a) || a.ValueKind != JsonValueKind.Object)
            return null;
        var ai = new CharacterAi
        {
            Model = Str(a, "model"),
            GeneratedAt = Str(a, "generated_at"),
            En = ReadAiText(a, "en"),
            Pl = ReadAiText(a, "pl"),
            Build = ReadBuild(a),
            Priority = ReadPriority(a),
            Image = Safe(() => ReadImage(a)),
            Teams = ReadTeams(a),
            StatGoals = ReadStatGoals(a)
        };
        // Model and GeneratedAt are not part of this test, so an ai object carrying only those
        // fields still reads as null.
        return ai.En == null && ai.Pl == null && ai.Build == null && ai.StatGoals.Count == 0
            && ai.Priority == null && ai.Image == null && ai.Teams.Count == 0
            ? null : ai;
    }

    /// <summary>Stat goals, deduplicated by stat (first wins) and capped at
    /// `MaxStatGoals`; a malformed goal is skipped alone.</summary>
    private static IReadOnlyList<StatGoal> ReadStatGoals(JsonElement a)
    {
        var list = new List<StatGoal>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var g in Items(a, "stat_goals"))
        {
            var goal = ReadStatGoal(g);
            // seen.Add fails for a repeated stat (ordinal, compared after trimming), so the first
            // goal for each stat wins. Rejected and duplicate goals do not count toward the cap.
            if (goal == null || !seen.Add(goal.Stat)) continue;
            list.Add(goal);
            // Stops after six goals have been kept; later entries are never read.
            if (list.Count == MaxStatGoals) break;
        }
        return list;
    }

    private static StatGoal ReadStatGoal(JsonElement g)
    {
        if (g.ValueKind != JsonValueKind.Object) return null;
        var stat = Str(g, "stat").Trim();
        // a numeric `stat` is taken as its raw text
        if (stat.Length == 0 && g.TryGetProperty("stat", out var rawStat)
            && rawStat.ValueKind == JsonValueKind.Number) stat = rawStat.GetRawText();
        // The stat-name length limit reuses MaxVariantLength (64).
        if (stat.Length == 0 || stat.Length > MaxVariantLength) return null;
        // Bound returns false only for a present, malformed value. Absent or null bounds come back
        // as null and pass.
        if (!Bound(g, "min", out var min) || !Bound(g, "max", out var max)) return null;
        // A goal needs at least one bound. For example, min 20 with max null keeps an open-ended
        // goal, while min 30 with max 20 fails the check below.
        if (min == null && max == null) return null;
        if (min is double lo && max is double hi && lo > hi) return null;
        // `unit` is absent, null, "" or "%"; any other value drops the goal
        var unit = "";
        if (g.TryGetProperty("unit", out var unitEl) && unitEl.ValueKind != JsonValueKind.Null)
        {
            // A non-string unit, such as the number 5, becomes null here and fails the check
            // below. A unit of " % " trims to "%" and is kept.
            unit = unitEl.ValueKind == JsonValueKind.String
                ? (unitEl.GetString() ?? "").Trim() : null;
        }
        if (unit != "%" && unit != "") return null;
        // Open is true only for a literal JSON true. Note accepts either a plain string (English)
        // or an en/pl object.
        return new StatGoal
        {
            Stat = stat, Min = min, Max = max, Unit = unit, Open = Bool(g, "open"),
            Note = Localized(g, "note")
        };
    }

    /// <summary><c>min</c>/<c>max</c> are nullable bounds: absent or null is
    /// allowed; a value that is not a non-negative finite number is
    /// malformed.</summary>
    private static bool Bound(JsonElement g, string name, out double? value)
    {
        value = null;
        if (!g.TryGetProperty(name, out var p) || p.ValueKind == JsonValueKind.Null)
            return true;
        // A string such as "20" fails, as does -1. Zero itself is allowed.
        if (p.ValueKind != JsonValueKind.Number || !p.TryGetDouble(out var d)
            || double.IsNaN(d) || double.IsInfinity(d) || d < 0) return false;
        // Negative zero passes the d < 0 test, since it is not less than zero, and because it
        // equals 0 it is replaced here with positive 0.0.
        value = d == 0 ? 0.0 : d; // consumers must SEE positive 0, never negative zero
        return true;
    }

    // Per-member ranks; keys must be members of the same team, values within
    // 0..MaxRank.
    private static IReadOnlyDictionary<string, int> ReadRanks(
        JsonElement t, IReadOnlyCollection<string> members)
    {
        var ranks = new Dictionary<string, int>(StringComparer.Ordinal);
        // With members A and B, {"A":2,"C":1,"B":7} keeps only A→2: C is not a member, and 7
        // exceeds MaxRank. A non-integer such as 1.5 fails TryGetInt32.
        foreach (var kv in Members(t, "ranks"))
            if (members.Contains(kv.Name) && kv.Value.ValueKind == JsonValueKind.Number
                && kv.Value.TryGetInt32(out var r) && r >= 0 && r <= MaxRank)
                ranks[kv.Name] = r;
        return ranks;
    }

    // A team's rotations, capped at MaxRotations; a malformed rotation is
    // dropped alone.
    private static IReadOnlyList<TeamRotation> ReadRotations(
        JsonElement t, IReadOnlyCollection<string> members)
    {
        var list = new List<TeamRotation>();
        // members is the team's deduplicated list. It is passed down so that steps and combo notes
        // can only name team members.
        foreach (var r in Items(t, "rotations"))
        {
            var rotation = ReadRotation(r, members);
            if (rotation == null) continue;
            list.Add(rotation);
            if (list.Count == MaxRotations) break;
        }
        return list;
    }

    private static TeamRotation ReadRotation(
        JsonElement r, IReadOnlyCollection<string> members)
    {
        if (r.ValueKind != JsonValueKind.Object) return null;
        var variant = "";
        if (r.TryGetProperty("variant", out var varEl)
            && varEl.ValueKind != JsonValueKind.Null)
        {
            if (varEl.ValueKind != JsonValueKind.String) return null;
            // Squash collapses inner whitespace before the length check, so a label padded with
            // extra spaces may still fit.
            variant = Squash(varEl.GetString());
            if (variant.Length > MaxVariantLength) return null; // a LABEL — never coerced
        }
        // a present flag that is neither boolean nor null drops the rotation
        if (!Flag(r, "covers", out var covers)) return null;
        // origin: absent or null means "guide"; a value outside the closed
        // set drops the rotation
        var origin = "guide";
        if (r.TryGetProperty("origin", out var origEl)
            && origEl.ValueKind != JsonValueKind.Null)
        {
            // A non-string origin, such as a number, becomes "" and is left to
            // RotationNotation.IsOrigin to judge. A string origin is trimmed first.
            origin = origEl.ValueKind == JsonValueKind.String
                ? origEl.GetString()?.Trim() ?? "" : "";
            if (!RotationNotation.IsOrigin(origin)) return null;
        }
        // Same tri-state rule as covers: absent or null gives null, while true or false gives a
        // value.
        if (!Flag(r, "adapted", out var adapted)) return null;

        if (!r.TryGetProperty("steps", out var stepsEl)
            || stepsEl.ValueKind != JsonValueKind.Array) return null;
        // The length is checked before any step is read, so an oversized array is rejected without
        // parsing its items.
        int count = stepsEl.GetArrayLength();
        if (count == 0 || count > MaxRotationSteps) return null;
        var steps = new List<RotationStep>(count);
        foreach (var st in stepsEl.EnumerateArray())
        {
            var step = ReadRotationStep(st, members);
            if (step == null) return null; // one malformed step drops the rotation
            steps.Add(step);
        }

        // Combo notes are filtered one entry at a time. A non-member key, a non-string value, or
        // an empty or over-long note is dropped, but the rotation is kept.
        var combo = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in Members(r, "combo"))
        {
            var note = c.Value.ValueKind == JsonValueKind.String
                ? Squash(c.Value.GetString()) : "";
            if (members.Contains(c.Name) && note.Length > 0
                && note.Length <= MaxComboLength)
                combo[c.Name] = note;
        }

        string source = "";
        // A non-string source leaves source as "", and a string source is passed through
        // RotationSource.Normalize. Neither case rejects the rotation.
        if (r.TryGetProperty("source", out var srcEl)
            && srcEl.ValueKind == JsonValueKind.String)
            source = RotationSource.Normalize(srcEl.GetString());

        return new TeamRotation
        {
            Origin = origin, Variant = variant, Steps = steps, Combo = combo,
            Covers = covers, Source = source, Adapted = adapted
        };
    }

    private static RotationStep ReadRotationStep(
        JsonElement e, IReadOnlyCollection<string> members)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("member", out var memberEl))
            return null;
        // A numeric member is matched by its raw text, so 7 matches a member listed as 7 or "7" in
        // the team.
        string member = memberEl.ValueKind == JsonValueKind.String
            ? (memberEl.GetString() ?? "").Trim()
            : memberEl.ValueKind == JsonValueKind.Number ? memberEl.GetRawText() : "";
        // A step naming someone outside the team is rejected, and ReadRotation then drops the
        // entire rotation.
        if (member.Length == 0 || !members.Contains(member)) return null;
        if (!e.TryGetProperty("actions", out var actionsEl)
            || actionsEl.ValueKind != JsonValueKind.Array) return null;
        int count = actionsEl.GetArrayLength();
        // A step needs one to MaxStepActions actions, and a single bad action rejects the step.
        if (count == 0 || count > MaxStepActions) return null;
        var actions = new List<RotationAction>(count);
        foreach (var x in actionsEl.EnumerateArray())
        {
            var action = ReadRotationAction(x);
            if (action == null) return null;
            actions.Add(action);
        }
        if (!ReadNote(e, out var note)) return null;
        return new RotationStep { Member = member, Actions = actions, Note = note };
    }

    private static RotationAction ReadRotationAction(JsonElement x)
    {
        if (x.ValueKind != JsonValueKind.Object) return null;
        // Str gives "" for a missing or non-string "a", which is then left to
        // RotationNotation.IsAction; a string is trimmed first.
        string action = Str(x, "a").Trim();
        if (!RotationNotation.IsAction(action)) return null;
        int count = 1;
        if (x.TryGetProperty("n", out var n) && n.ValueKind != JsonValueKind.Null)
        {
            // n must be a whole number from 1 to 20. Values such as 0, 21, 2.5 or the string "3"
            // drop the action.
            if (n.ValueKind != JsonValueKind.Number || !n.TryGetInt32(out count)
                || count < 1 || count > MaxActionCount) return null;
        }
        // hold and opt are tri-state values from Flag; a flag that is absent or null ends up false
        // in the action.
        if (!Flag(x, "hold", out var hold) || !Flag(x, "opt", out var optional)) return null;
        string alt = "";
        if (x.TryGetProperty("alt", out var altEl) && altEl.ValueKind != JsonValueKind.Null)
        {
            alt = altEl.ValueKind == JsonValueKind.String ? (altEl.GetString() ?? "").Trim() : "";
            // An alt equal to the main action is rejected, so a non-empty Alt always differs from
            // Action. A non-string alt becomes "" and goes through IsAction like any other value.
            if (!RotationNotation.IsAction(alt) || alt == action) return null;
        }
        return new RotationAction
        {
            Action = action, Count = count, Hold = hold ?? false,
            Optional = optional ?? false, Alt = alt
        };
    }

    // Absent or null is allowed (value null); a present value that is neither
    // true nor false is malformed.
    private static bool Flag(JsonElement e, string name, out bool? value)
    {
        // For example, "hold": "yes" or "hold": 1 returns false and rejects the caller's object,
        // while "hold": true sets true.
        value = null;
        if (!e.TryGetProperty(name, out var p) || p.ValueKind == JsonValueKind.Null)
            return true;
        if (p.ValueKind != JsonValueKind.True && p.ValueKind != JsonValueKind.False)
            return false;
        value = p.ValueKind == JsonValueKind.True;
        return true;
    }

    private static bool ReadNote(JsonElement e, out string note)
    {
        note = "";
        // A non-string note rejects the step. A string note is squashed before the
        // MaxStepNoteLength check, so it is measured after its whitespace runs collapse.
        if (!e.TryGetProperty("note", out var p) || p.ValueKind == JsonValueKind.Null)
            return true;
        if (p.ValueKind != JsonValueKind.String) return false;
        note = Squash(p.GetString());
        return note.Length <= MaxStepNoteLength;
    }

    /// <summary>
    /// Collapses every whitespace run, including tabs and newlines, to one space and then trims: "
    /// a \n  b " becomes "a b". Null reads as "".
    /// </summary>
    private static string Squash(string text)
        => System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\s+", " ").Trim();

    private static AiImage ReadImage(JsonElement a)
    {
        if (!a.TryGetProperty("image", out var b) || b.ValueKind != JsonValueKind.Object)
            return null;
        // Only an absolute https URL is kept, and AbsoluteUri stores the parsed form of the URL
        // rather than the raw text.
        if (!Uri.TryCreate(Str(b, "url"), UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps) return null;
        // A negative or non-integer w or h becomes 0: Int returns 0 for non-integers, and Math.Max
        // clamps negatives.
        var image = new AiImage
        {
            Url = url.AbsoluteUri,
            Width = Math.Max(0, Int(b, "w")),
            Height = Math.Max(0, Int(b, "h")),
            Alt = Localized(b, "alt")
        };
        // The focal point is all or nothing: both x and y must be numbers in 0..1, otherwise
        // FocalX and FocalY are not set here.
        if (b.TryGetProperty("focal", out var focal) && focal.ValueKind == JsonValueKind.Object
            && Unit(focal, "x") is double x && Unit(focal, "y") is double y)
        {
            image.FocalX = x;
            image.FocalY = y;
        }
        return image;
    }

    // A number within 0..1, else null.
    private static double? Unit(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
           && p.TryGetDouble(out var d) && d >= 0 && d <= 1 ? d : null;

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd layout of an existing calendar day. The original string is
    /// returned unchanged rather than reformatted, and anything else becomes "".
    /// </summary>
    private static string ReleaseDay(string value)
        => DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _) ? value : "";

    private static IReadOnlyList<AiTeam> ReadTeams(JsonElement a)
    {
        var teams = new List<AiTeam>();
        foreach (var t in Items(a, "teams"))
        {
            if (t.ValueKind != JsonValueKind.Object) continue;
            // Members are deduplicated ordinally, with numbers kept as raw text; a team with no
            // members is skipped.
            var members = Strings(t, "members").Distinct(StringComparer.Ordinal).ToList();
            if (members.Count == 0) continue;
            var roles = new Dictionary<string, AiLocalized>(StringComparer.Ordinal);
            // Members yields nothing when "roles" is an array, and Items yields nothing when it is
            // an object, so whichever shape is present gets read. In the object form, an entry
            // whose text is empty is left out.
            foreach (var p in Members(t, "roles"))
            {
                var role = LocalizedValue(p.Value);
                if (!role.IsEmpty) roles[p.Name] = role;
            }
            foreach (var r in Items(t, "roles"))
            {
                if (r.ValueKind != JsonValueKind.Object) continue;
                string id = Str(r, "id");
                var role = Localized(r, "role");
                // Role ids are not checked against members, unlike ranks and rotations.
                if (id.Length > 0 && !role.IsEmpty) roles[id] = role;
            }
            // Source and Slot are trimmed and lowercased with the invariant culture, so " Guide "
            // becomes "guide". Ranks and Rotations receive the deduplicated members list.
            teams.Add(new AiTeam
            {
                Name = Localized(t, "name"),
                Source = Str(t, "source").Trim().ToLowerInvariant(),
                Slot = Str(t, "slot").Trim().ToLowerInvariant(),
                Members = members,
                Roles = roles,
                Why = Localized(t, "why"),
                Ranks = ReadRanks(t, members),
                Rotations = ReadRotations(t, members)
            });
        }
        return teams;
    }

    private static AiLocalized Localized(JsonElement e, string name)
    {
        // A missing property or a non-object parent gives AiLocalized.Empty, never null.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p))
            return AiLocalized.Empty;
        return LocalizedValue(p);
    }

    // A plain string is English; an object carries "en" and "pl".
    private static AiLocalized LocalizedValue(JsonElement v)
    {
        // For example, "  Hello " gives En "Hello" with no Pl, while whitespace-only text gives
        // Empty.
        if (v.ValueKind == JsonValueKind.String)
            return string.IsNullOrWhiteSpace(v.GetString())
                ? AiLocalized.Empty
                : new AiLocalized { En = v.GetString().Trim() };
        if (v.ValueKind != JsonValueKind.Object) return AiLocalized.Empty;
        // In the object form each language is trimmed, and a missing or non-string language reads
        // as "".
        var text = new AiLocalized { En = Str(v, "en").Trim(), Pl = Str(v, "pl").Trim() };
        return text.IsEmpty ? AiLocalized.Empty : text;
    }

    private static AiPriority ReadPriority(JsonElement a)
    {
        if (!a.TryGetProperty("priority", out var b) || b.ValueKind != JsonValueKind.Object)
            return null;
        // Sets and weapons accept strings or numbers, while skills and progression keep only
        // distinct non-negative Int32 values, as Ints filters them.
        var priority = new AiPriority
        {
            Sets = Strings(b, "sets"),
            Weapons = Strings(b, "weapons"),
            Skills = Ints(b, "skills"),
            Progression = Ints(b, "progression")
        };
        // Returns null when AiPriority.IsEmpty holds, so ReadAi can treat the block as absent.
        return priority.IsEmpty ? null : priority;
    }

    private static CharacterMaterials ReadMaterials(JsonElement e)
    {
        if (!e.TryGetProperty("materials", out var m) || m.ValueKind != JsonValueKind.Object)
            return null;
        // A cost entry must be an object with a non-empty name. Count goes through Int, so 3 and
        // "3" both give 3, and a non-integer gives 0.
        IReadOnlyList<MaterialCost> Costs(string name) => Items(m, name)
            .Where(x => x.ValueKind == JsonValueKind.Object && Str(x, "name").Length > 0)
            .Select(x => new MaterialCost { Name = Str(x, "name"), Count = Int(x, "count"), Icon = Str(x, "icon") })
            .ToList();
        var materials = new CharacterMaterials { Ascension = Costs("ascension"), Skills = Costs("skills") };
        // Returns null when both lists end up empty, so an empty materials object is treated as
        // absent.
        return materials.Ascension.Count != 0 || materials.Skills.Count != 0 ? materials : null;
    }

    // https links only; a missing label falls back to the site name.
    private static IReadOnlyList<ExternalLink> ReadLinks(JsonElement e) =>
        Items(e, "links")
            .Where(x => x.ValueKind == JsonValueKind.Object)
            .Select(x => new ExternalLink { Site = Str(x, "site"), Label = Str(x, "label"), Url = Str(x, "url") })
            .Where(l => Uri.TryCreate(l.Url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps)
            .Select(l =>
            {
                // Only links that parse as absolute https URLs reach this point. The fallback
                // writes the site name into the link object itself, and if the site is empty too,
                // the next filter drops the link.
                if (l.Label.Length == 0) l.Label = l.Site;
                return l;
            })
            .Where(l => l.Label.Length > 0)
            .ToList();

    /// <summary>
    /// For example, [3, -1, 3, 2.5, "4", 1] keeps 3 and 1: negatives, non-integers and strings are
    /// dropped, and the repeated 3 appears only once.
    /// </summary>
    private static IReadOnlyList<int> Ints(JsonElement e, string name) =>
        Items(e, name)
            .Where(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out _))
            .Select(x => x.GetInt32())
            .Where(i => i >= 0)
            .Distinct()
            .ToList();

    private static AiText ReadAiText(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var a) || a.ValueKind != JsonValueKind.Object)
            return null;
        var skills = new Dictionary<int, string>();
        foreach (var p in Members(a, "skills"))
        {
            // Skill keys must be plain digits, because NumberStyles.None rejects signs and
            // whitespace: "2" is kept, while "-1" and " 2" are not. "2" and "02" both map to index
            // 2, and the later one overwrites the earlier.
            if (p.Value.ValueKind == JsonValueKind.String
                && int.TryParse(p.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                string text = p.Value.GetString();
                // Blank skill text is skipped, and non-blank text is stored without trimming.
                if (!string.IsNullOrWhiteSpace(text)) skills[index] = text;
            }
        }
        // A guide section is kept only if it has both a heading and a body.
        var guide = Items(a, "guide")
            .Where(g => g.ValueKind == JsonValueKind.Object
                        && Str(g, "heading").Length > 0 && Str(g, "body").Length > 0)
            .Select(g => new GuideSection { Heading = Str(g, "heading"), Body = Str(g, "body") })
            .ToList();
        var aiText = new AiText
        {
            Skills = skills,
            Playstyle = Strings(a, "playstyle"),
            BuildNote = Str(a, "build_note"),
            Guide = guide
        };
        // Returns null when AiText.IsEmpty holds, which lets ReadAi treat this language as absent.
        return aiText.IsEmpty ? null : aiText;
    }

    private static CharacterBuild ReadBuild(JsonElement e)
    {
        // Unlike the other readers, a present build object never reads as null, even when every
        // list inside it is empty.
        if (!e.TryGetProperty("build", out var b) || b.ValueKind != JsonValueKind.Object)
            return null;
        // A set choice needs at least one id, and a main-stat entry needs at least one stat.
        // Pieces is read through Int, and Combine is true only for a literal true.
        return new CharacterBuild
        {
            Sets = Items(b, "sets")
                .Select(s => new BuildSetChoice { Pieces = Int(s, "pieces"), Ids = Strings(s, "ids"), Combine = Bool(s, "combine") })
                .Where(s => s.Ids.Count > 0)
                .ToList(),
            MainStats = Items(b, "main_stats")
                .Select(m => new BuildMainStat { Slot = Str(m, "slot"), Stats = Strings(m, "stats") })
                .Where(m => m.Stats.Count > 0)
                .ToList(),
            SubStats = Strings(b, "sub_stats"),
            Weapons = Strings(b, "weapons"),
            Teammates = Strings(b, "teammates")
        };
    }

    private static GearSet ReadSet(JsonElement e)
    {
        string name = Str(e, "name");
        // Only a name is required. A bonus is dropped when its text object lacks a non-empty "t",
        // and its pieces count is read through Int.
        if (name.Length == 0) return null;
        return new GearSet
        {
            Name = name,
            Icon = Str(e, "icon"),
            Kind = Str(e, "kind"),
            Bonuses = Items(e, "bonuses")
                .Select(b => new GearSetBonus { Pieces = Int(b, "pieces"), Text = Text(b, "text") })
                .Where(b => b.Text != null)
                .ToList()
        };
    }

    private static GameWeapon ReadWeapon(JsonElement e)
    {
        string name = Str(e, "name");
        // Only a name is required; other missing fields read as "", 0, or null for the passive
        // text.
        if (name.Length == 0) return null;
        return new GameWeapon
        {
            Name = name,
            Icon = Str(e, "icon"),
            Rarity = Int(e, "rarity"),
            Type = Str(e, "type"),
            PassiveName = Str(e, "passive_name"),
            Passive = Text(e, "passive")
        };
    }

    // A malformed record reads as null instead of failing the whole catalog.
    private static T Safe<T>(Func<T> read) where T : class
    {
        try
        {
            // Only the three exception types caught below become null. The where T : class
            // constraint is what lets null stand for a rejected record.
            return read();
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException
                                       or KeyNotFoundException)
        {
            return null;
        }
    }

    private static string Str(JsonElement e, string name)
    {
        // A missing property, a non-string value or a non-object parent all read as "", so callers
        // test Length rather than checking for null.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p)
            || p.ValueKind != JsonValueKind.String) return "";
        return p.GetString() ?? "";
    }

    // A number, or a string holding an integer; anything else is 0.
    private static int Int(JsonElement e, string name)
    {
        // For example, 5 or "5" gives 5, and " 5 " also works because NumberStyles.Integer allows
        // surrounding whitespace and a sign. Values like 3.5, true, or a number beyond the Int32
        // range give 0.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p))
            return 0;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n))
            return n;
        if (p.ValueKind == JsonValueKind.String
            && int.TryParse(p.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            return n;
        return 0;
    }

    /// <summary>
    /// Only a literal JSON true counts; the string "true", the number 1, or a missing property all
    /// read as false.
    /// </summary>
    private static bool Bool(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
           && p.ValueKind == JsonValueKind.True;

    // A text object: template "t" plus numeric parameters "p" (a non-number is NaN).
    private static GameText Text(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p)
            || p.ValueKind != JsonValueKind.Object) return null;
        string text = Str(p, "t");
        // A missing or empty "t" makes the whole text null, which ReadSet uses to drop a bonus.
        if (text.Length == 0) return null;
        var values = new List<double>();
        // Each parameter keeps its position: [1.5, "x", 2] gives 1.5, NaN and 2, so the indexes
        // stay aligned with the JSON array.
        foreach (var v in Items(p, "p"))
            values.Add(v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : double.NaN);
        return new GameText(text, values);
    }

    // Strings and numbers (as raw text); empty values are dropped.
    private static IReadOnlyList<string> Strings(JsonElement e, string name) =>
        Items(e, name)
            .Where(x => x.ValueKind == JsonValueKind.String || x.ValueKind == JsonValueKind.Number)
            .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.GetRawText())
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();

    private static IEnumerable<JsonElement> Items(JsonElement e, string name)
    {
        // An absent property, a non-array value or a non-object parent all give an empty sequence,
        // so callers can loop without checks. The sequence is lazy and must be read while the
        // document is still open.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p)
            || p.ValueKind != JsonValueKind.Array) return Enumerable.Empty<JsonElement>();
        return p.EnumerateArray();
    }

    private static IEnumerable<JsonProperty> Members(JsonElement e, string name)
    {
        // Object counterpart of Items. A property name repeated in the JSON is yielded each time,
        // and the dictionary writers above keep the last value.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p)
            || p.ValueKind != JsonValueKind.Object) return Enumerable.Empty<JsonProperty>();
        return p.EnumerateObject();
    }
}
