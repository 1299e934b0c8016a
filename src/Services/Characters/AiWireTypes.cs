using System;
using System.Collections.Generic;
using System.Linq;

namespace GI_Subtitles.Services.Characters;

// Wire-format model types for character data. Defaults describe "absent".

/// <summary>One material line: count, name and icon.</summary>
public sealed class MaterialCost
{
    public int Count { get; set; }
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
}

/// <summary>Materials for one character, for ascension and for skills.</summary>
public sealed class CharacterMaterials
{
    public IReadOnlyList<MaterialCost> Ascension { get; set; } = Array.Empty<MaterialCost>();
    public IReadOnlyList<MaterialCost> Skills { get; set; } = Array.Empty<MaterialCost>();
}

/// <summary>A related page on an external site, labelled with the site it comes from.</summary>
public sealed class ExternalLink
{
    /// <summary>The badge text.</summary>
    public string Site { get; set; } = "";
    /// <summary>What the card calls it.</summary>
    public string Label { get; set; } = "";
    /// <summary>Link to the page.</summary>
    public string Url { get; set; } = "";
}

/// <summary>English (and optionally Polish) variant of one free-text field.</summary>
public sealed class AiLocalized
{
    public string En { get; set; } = "";
    public string Pl { get; set; } = "";

    /// <summary>The shared empty value absent fields carry.</summary>
    public static readonly AiLocalized Empty = new() { En = "" };

    public bool IsEmpty => En.Length == 0 && Pl.Length == 0;
    /// <summary>
    /// Polish wins whenever it is non-empty, so Pick shows English only when Pl is empty.
    /// </summary>
    public string Pick() => Pl.Length > 0 ? Pl : En;
    /// <summary>
    /// For non-Polish languages English is preferred, falling back to Polish when En is empty; the
    /// result is empty only when both are empty.
    /// </summary>
    public string PickFor(string language) =>
        CharacterPageLink.IsPolish(language) ? Pick() : (En.Length > 0 ? En : Pl);
}

public sealed class AiImage
{
    public string Url { get; set; } = "";
    public AiLocalized Alt { get; set; } = AiLocalized.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>Optional focal anchor.</summary>
    public double? FocalX { get; set; }
    public double? FocalY { get; set; }
}

/// <summary>One recommended team.</summary>
public sealed class AiTeam
{
    public AiLocalized Name { get; set; } = AiLocalized.Empty;
    public string Source { get; set; } = "";
    /// <summary>The team's slot string.</summary>
    public string Slot { get; set; } = "";
    public IReadOnlyList<string> Members { get; set; } = Array.Empty<string>();
    /// <summary>Per-member role captions, member name → localized line.
    /// Members without one simply have no caption.</summary>
    public IReadOnlyDictionary<string, AiLocalized> Roles { get; set; } =
        new Dictionary<string, AiLocalized>();
    /// <summary>Short reasoning for why this team works.</summary>
    public AiLocalized Why { get; set; } = AiLocalized.Empty;
    /// <summary>Member name → count.</summary>
    public IReadOnlyDictionary<string, int> Ranks { get; set; } = new Dictionary<string, int>();
    /// <summary>The team's rotations; empty when none are given.</summary>
    public IReadOnlyList<TeamRotation> Rotations { get; set; } = Array.Empty<TeamRotation>();
}

/// <summary>One button press on a rotation step.</summary>
public sealed class RotationAction
{
    /// <summary>skill | burst | normal | charged | plunge | dash | jump |
    /// constellation.</summary>
    public string Action { get; set; } = "";
    /// <summary>
    /// A press defaults to one repetition, so an action with no count given means a single press.
    /// </summary>
    public int Count { get; set; } = 1;
    public bool Optional { get; set; }
    /// <summary>Hold-form press.</summary>
    public bool Hold { get; set; }
    /// <summary>Display text for the action.</summary>
    public string Alt { get; set; } = "";
}

/// <summary>One rotation step. Member = the name that holds the
/// field during this step.</summary>
public sealed class RotationStep
{
    public string Member { get; set; } = "";
    public IReadOnlyList<RotationAction> Actions { get; set; } = Array.Empty<RotationAction>();
    /// <summary>Optional per-step caption; empty when none.</summary>
    public string Note { get; set; } = "";
}

/// <summary>One team rotation.</summary>
public sealed class TeamRotation
{
    /// <summary>
    /// Rotations with no origin given count as coming from the guide.
    /// </summary>
    public string Origin { get; set; } = "guide";
    /// <summary>Rotation label; empty when none.</summary>
    public string Variant { get; set; } = "";
    public IReadOnlyList<RotationStep> Steps { get; set; } = Array.Empty<RotationStep>();

    /// <summary>
    /// Null means the value was not given, as distinct from an explicit false.
    /// </summary>
    public bool? Covers { get; set; }
    public bool? Adapted { get; set; }
    /// <summary>Member name → shown rotation.</summary>
    public IReadOnlyDictionary<string, string> Combo { get; set; } = new Dictionary<string, string>();
    public string Source { get; set; } = "";
}

/// <summary>One clause of a stat prescription: Min..Max bounds (either side
/// may be absent), Unit as written, Note the per-stat nuance.
/// Open = the goal leaves the value unpinned.</summary>
public sealed class StatGoal
{
    public string Stat { get; set; } = "";
    public double? Min { get; set; }
    public double? Max { get; set; }
    public string Unit { get; set; } = "";
    public AiLocalized Note { get; set; } = AiLocalized.Empty;
    public bool Open { get; set; }
}

/// <summary>One guide section — its heading and prose body.</summary>
public sealed class GuideSection
{
    public string Heading { get; set; } = "";
    public string Body { get; set; } = "";
}

/// <summary>Priorities in order: sets, weapons, skills and progression.</summary>
public sealed class AiPriority
{
    /// <summary>
    /// This checks only the four list counts; it throws if any of them has been set to null.
    /// </summary>
    public bool IsEmpty => Sets.Count == 0 && Weapons.Count == 0 && Skills.Count == 0 && Progression.Count == 0;
    public IReadOnlyList<string> Sets { get; set; } = Array.Empty<string>();
    /// <summary>Ordered weapon alternates; empty when none.</summary>
    public IReadOnlyList<string> Weapons { get; set; } = Array.Empty<string>();
    /// <summary>Skill order.</summary>
    public IReadOnlyList<int> Skills { get; set; } = Array.Empty<int>();
    /// <summary>Enhancement order.</summary>
    public IReadOnlyList<int> Progression { get; set; } = Array.Empty<int>();
}

/// <summary>A fixed template holding <c>{0}</c>, <c>{1}</c>, … placeholders,
/// and one number per placeholder in order.</summary>
public sealed class GameText
{
    /// <summary>
    /// Null arguments become an empty template or empty parameter list, so readers never see null
    /// here; the lengths are not checked against the placeholders.
    /// </summary>
    public GameText(string template, IReadOnlyList<double> parameters)
    {
        Template = template ?? "";
        Params = parameters ?? Array.Empty<double>();
    }

    /// <summary>The template with <c>{N}</c> placeholders.</summary>
    public string Template { get; }

    /// <summary>One number per <c>{N}</c>, in order.</summary>
    public IReadOnlyList<double> Params { get; }
}

/// <summary>One skill row. <see cref="Kind"/> is normal | skill | burst.</summary>
public sealed class CharacterSkill
{
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    /// <summary>
    /// Without a constructor default this stays null until it is assigned, unlike the string
    /// members of this class.
    /// </summary>
    public GameText Short { get; set; }
    /// <summary>The variant this row belongs to; empty for ordinary entries.</summary>
    public string Variant { get; set; } = "";
    public GameText Description { get; set; }
}

/// <summary>One set choice in a build.</summary>
public sealed class BuildSetChoice
{
    public int Pieces { get; set; }
    public IReadOnlyList<string> Ids { get; set; } = Array.Empty<string>();
    public bool Combine { get; set; }
}

/// <summary>Main stats for one gear slot.</summary>
public sealed class BuildMainStat
{
    public string Slot { get; set; } = "";
    public IReadOnlyList<string> Stats { get; set; } = Array.Empty<string>();
}

public sealed class CharacterBuild
{
    public IReadOnlyList<BuildSetChoice> Sets { get; set; } = Array.Empty<BuildSetChoice>();
    public IReadOnlyList<string> Weapons { get; set; } = Array.Empty<string>();
    public IReadOnlyList<BuildMainStat> MainStats { get; set; } = Array.Empty<BuildMainStat>();
    public IReadOnlyList<string> SubStats { get; set; } = Array.Empty<string>();
    /// <summary>The characters this build appears with, as a flat list.</summary>
    public IReadOnlyList<string> Teammates { get; set; } = Array.Empty<string>();
}

public sealed class AiText
{
    public IReadOnlyDictionary<int, string> Skills { get; set; } = new Dictionary<int, string>();
    public IReadOnlyList<string> Playstyle { get; set; } = Array.Empty<string>();
    public string BuildNote { get; set; } = "";
    public IReadOnlyList<GuideSection> Guide { get; set; } = Array.Empty<GuideSection>();
    /// <summary>
    /// This throws if any collection or BuildNote has been set to null.
    /// </summary>
    public bool IsEmpty => Skills.Count == 0 && Playstyle.Count == 0 && BuildNote.Length == 0 && Guide.Count == 0;
}

public sealed class CharacterAi
{
    /// <summary>
    /// En, Pl, Build, Priority and Image start as null, not empty, so callers must check before
    /// dereferencing them.
    /// </summary>
    public AiText En { get; set; }
    public AiText Pl { get; set; }
    public CharacterBuild Build { get; set; }
    public AiPriority Priority { get; set; }
    public IReadOnlyList<AiTeam> Teams { get; set; } = Array.Empty<AiTeam>();
    public IReadOnlyList<StatGoal> StatGoals { get; set; } = Array.Empty<StatGoal>();
    /// <summary>Key art for the character. Null when there is none.</summary>
    public AiImage Image { get; set; }
    public string Model { get; set; } = "";
    public string GeneratedAt { get; set; } = "";
}

/// <summary>A character as delivered to the device.</summary>
public sealed class CharacterRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    /// <summary>Splash art; empty where there is none.</summary>
    public string Splash { get; set; } = "";
    public string Element { get; set; } = "";
    public int Rarity { get; set; }
    public string WeaponType { get; set; } = "";

    public IReadOnlyList<CharacterSkill> Skills { get; set; } = Array.Empty<CharacterSkill>();

    public string DefaultVariant { get; set; } = "";
    /// <summary>Variants in the order they first appear on the character's own skills.</summary>
    public IReadOnlyList<string> Variants =>
        Skills.Select(s => s.Variant).Where(v => !string.IsNullOrEmpty(v)).Distinct().ToList();

    /// <summary>In-game role line.</summary>
    public GameText Role { get; set; }
    public IReadOnlyList<int> Leveling { get; set; } = Array.Empty<int>();
    /// <summary>
    /// Ai, Materials, Build and Role are null when absent, while the lists and strings on this
    /// record default to empty.
    /// </summary>
    public CharacterAi Ai { get; set; }
    public CharacterMaterials Materials { get; set; }
    public CharacterBuild Build { get; set; }

    /// <summary>Sources the shown values can be checked against.</summary>
    public IReadOnlyList<ExternalLink> Links { get; set; } = Array.Empty<ExternalLink>();
    /// <summary>Character page slug; empty when unknown.</summary>
    public string Slug { get; set; } = "";
    /// <summary>Route for the character page; empty when unknown.</summary>
    public string PageUrl { get; set; } = "";
    /// <summary>First release, "YYYY-MM-DD". Empty = none.</summary>
    public string ReleaseDate { get; set; } = "";
    /// <summary>Game version string when known, e.g. "5.3"; empty when absent.</summary>
    public string ReleaseVersion { get; set; } = "";
}

/// <summary>One bonus of a gear set, by piece count.</summary>
public sealed class GearSetBonus
{
    public int Pieces { get; set; }
    public GameText Text { get; set; }
}

/// <summary>One gear set's name, icon, kind and bonuses.</summary>
public sealed class GearSet
{
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    /// <summary>damage | healing | support; empty when unclassified.</summary>
    public string Kind { get; set; } = "";
    public IReadOnlyList<GearSetBonus> Bonuses { get; set; } = Array.Empty<GearSetBonus>();
}

/// <summary>A weapon with its passive.</summary>
public sealed class GameWeapon
{
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public int Rarity { get; set; }
    public string Type { get; set; } = "";
    public string PassiveName { get; set; } = "";
    public GameText Passive { get; set; }
}
