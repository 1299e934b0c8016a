using GI_Subtitles.Common;

namespace GI_Subtitles.Services.Characters;

/// An active skill or kit ability, reduced to what the Skills column shows.
public sealed class OverviewSkill
{
    public string? IconUrl { get; set; }
    public string? IconPath { get; set; }

    /// Slot key (`NormalAttack`, `ElementalSkill`, `ElementalBurst`, or a variant name).
    public string KindKey { get; set; } = "";
    /// <summary>
    /// Localized slot label; KindKey is the stable key.
    /// </summary>
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string EnglishName { get; set; } = "";
    public string Marker { get; set; } = "";
    public string Short { get; set; } = "";
    public string Description { get; set; } = "";

    /// AI summary for this slot. Empty when there is none.
    public string AiSummary { get; set; } = "";

    /// `true` when `Description` is English because a translation was missing.
    public bool DescriptionInEnglish { get; set; }
}

/// Official artifact-set bonuses for a known piece count.
public sealed class OverviewSetBonus
{
    public int Pieces { get; set; }
    public string Text { get; set; } = "";
}

/// One artifact set, rendered as a link with its icon.
public sealed class OverviewSet
{
    public string Name { get; set; } = "";

    /// Set name exactly as the source page books it.
    public string EnglishName { get; set; } = "";

    /// Text without the page's internal (N) or (Nx2) count markers.
    public IReadOnlyList<string> Bonuses { get; set; } = Array.Empty<string>();

    /// Bonuses together with their piece counts.
    public IReadOnlyList<OverviewSetBonus> BonusItems { get; set; } = Array.Empty<OverviewSetBonus>();
    public string? IconUrl { get; set; }
    public string? IconPath { get; set; }
}

public sealed class OverviewHighlight
{
    public bool IsAi { get; set; }
    public string? IconUrl { get; set; }
    public string? IconPath { get; set; }

    /// Renderer label code (`Tip`, `Note`, `Ai`, `Teams`, `AiTeams`, `Warning`, `Team`, `Coach`, `ConflictWarning`).
    public string LabelKey { get; set; } = "";
    public string Text { get; set; } = "";

    /// Translation of an English `Text` shown alongside it. Empty when `Text` is already in the
    /// UI language, or no translation could be loaded.
    public string Gloss { get; set; } = "";
}

public sealed class OverviewMaterial
{
    public string Name { get; set; } = "";
    public string EnglishName { get; set; } = "";
    public int Count { get; set; }
    public string? IconUrl { get; set; }
    public string? IconPath { get; set; }
}

/// One site the character can be looked up on.
public sealed class OverviewLink
{
    /// Page's display name — the primary text of the button; `Label` demotes to a hover hint.
    public string Site { get; set; } = "";
    public string Label { get; set; } = "";
    public string Url { get; set; } = "";

    /// Drawn where one exists; `Monogram` is the fallback.
    public string IconKey { get; set; } = "link";
    public string Monogram { get; set; } = "";
}

public sealed class OverviewGuideSection
{
    public string Heading { get; set; } = "";
    public string Body { get; set; } = "";
}

/// An off-field slot shown under the main character.
public sealed class OverviewTeammate
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? IconUrl { get; set; }
    public string? IconPath { get; set; }
}

/// One member of a team plan.
public sealed class OverviewTeamMember
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? IconUrl { get; set; }
    public string? IconPath { get; set; }
    public int? Rank { get; set; }
    public string Role { get; set; } = "";
    public string RankLabel { get; set; } = "";
}

/// One team plan that includes the character as a regular member.
public sealed class OverviewTeam
{
    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    public string Why { get; set; } = "";
    public IReadOnlyList<OverviewTeamMember> Members { get; set; } = Array.Empty<OverviewTeamMember>();
    public IReadOnlyList<OverviewRotation> Rotations { get; set; } = Array.Empty<OverviewRotation>();
}

public sealed class OverviewRotation
{
    public bool IsSuggested { get; set; }
    public string SourceUrl { get; set; } = "";
    public string Variant { get; set; } = "";
    public IReadOnlyList<OverviewRotationStep> Steps { get; set; } = Array.Empty<OverviewRotationStep>();
    public IReadOnlyList<OverviewRotationCombo> Combos { get; set; } = Array.Empty<OverviewRotationCombo>();
}

public sealed class OverviewRotationStep
{
    public bool IsSelf { get; set; }
    public string MemberId { get; set; } = "";
    public string MemberName { get; set; } = "";
    public string? IconUrl { get; set; }
    public string? IconPath { get; set; }
    public IReadOnlyList<OverviewRotationAction> Actions { get; set; } = Array.Empty<OverviewRotationAction>();
    public string Note { get; set; } = "";
}

public sealed class OverviewRotationAction
{
    public string Action { get; set; } = "";
    /// <summary>
    /// Defaults to 1, so an action without an explicit count is done once.
    /// </summary>
    public int Count { get; set; } = 1;
    public bool Hold { get; set; }
    public string SkillName { get; set; } = "";
    public string Marker { get; set; } = "";
    public string Name { get; set; } = "";
    public string? IconUrl { get; set; }
    public string? IconPath { get; set; }
    public string Alt { get; set; } = "";
    public string AltSkillName { get; set; } = "";
    public string AltName { get; set; } = "";
    public string? AltIconUrl { get; set; }
    public string? AltIconPath { get; set; }
    public string Description { get; set; } = "";
    public bool Optional { get; set; }
}

public sealed class OverviewRotationCombo
{
    /// <summary>
    /// Defaults to "*" when no marker is given.
    /// </summary>
    public string Marker { get; set; } = "*";
    public string MemberName { get; set; } = "";
    public string Text { get; set; } = "";
}

/// A team someone else anchors that this character could join. One entry per team rather than
/// per-source.
public sealed class OverviewTeamHost
{
    public string HostId { get; set; } = "";
    public string HostName { get; set; } = "";
    public string? IconUrl { get; set; }
    public string? IconPath { get; set; }

    /// Which team the host anchors; may be empty if the source lists the host unnamed in it.
    public string TeamName { get; set; } = "";
    public int? Rank { get; set; }
    public string Role { get; set; } = "";
    public string RankLabel { get; set; } = "";
}

/// One stat line worth hitting when upgrading this character's artifacts — a goal to reach, with
/// what it means for the build. Ranges (`Min–Max`) for condition-dependent gains, `Max` or open
/// for "as much as you can get".
public sealed class OverviewStatGoal
{
    /// Official English when present, otherwise the stat name the build page used.
    public string Stat { get; set; } = "";
    /// <summary>
    /// Either end may be null. The text shown comes from StatGoalFormat.Value together with Unit
    /// and Open.
    /// </summary>
    public double? Min { get; set; }
    public double? Max { get; set; }

    /// `"%"` or `" flat"` — how `Min`/`Max` read next to the stat name.
    public string Unit { get; set; } = "";

    /// How far to stack it, plus what the official note means for this loadout.
    public AiLocalized Note { get; set; } = AiLocalized.Empty;

    /// No useful top end (sheet recommends "as much as possible").
    public bool Open { get; set; }

    /// The goal's value as text for `language`.
    public string ValueFor(string language)
        => StatGoalFormat.Value(Min, Max, Unit, Open, language);
}

/// An artifact set's piece count plus its bonuses. Usually one option per piece count; a pair of
/// options joined by `+` appears when the official page suggests taking two different sets.
public sealed class OverviewSetGroup
{
    public int Pieces { get; set; }

    /// `true` ⇒ render `option1 + option2` instead of `option1 / option2`.
    public bool Combine { get; set; }

    /// Two sets at the same piece count: rendered `4 + 4`.
    public string PiecesText =>
        Combine
            ? string.Join(" + ", Options.Select(_ => Pieces))
            : Pieces.ToString();
    public IReadOnlyList<OverviewSet> Options { get; set; } = Array.Empty<OverviewSet>();
}

public sealed class OverviewMainStat
{
    /// Slot identifier (`Flower`, `Plume`, `Sands`, `Goblet`, `Circlet`). Not displayed.
    public string SlotKey { get; set; } = "";

    /// Slot name exactly as the official sheet names it.
    public string Slot { get; set; } = "";
    public IReadOnlyList<string> Stats { get; set; } = Array.Empty<string>();

    /// Same order as `Stats`; empty string when a value was already english.
    public IReadOnlyList<string> EnglishStats { get; set; } = Array.Empty<string>();
}

public sealed class OverviewWeapon
{
    public string Name { get; set; } = "";
    public string EnglishName { get; set; } = "";

    /// Passive effect exactly as the official page writes it.
    public string PassiveName { get; set; } = "";
    public string Passive { get; set; } = "";
    public string EnglishPassiveName { get; set; } = "";
    public string RarityText { get; set; } = "";
    public int Rarity { get; set; }
    public string? IconUrl { get; set; }
    public string? IconPath { get; set; }
}

public sealed class CharacterOverviewModel
{
    /// Vertical focal point used when none is recorded.
    public const double DefaultFocalY = 0.42;

    public string? IconUrl { get; set; }
    public string? IconPath { get; set; }
    public string? SplashUrl { get; set; }
    public string? SplashPath { get; set; }
    public string? AmbienceUrl { get; set; }
    public string? AmbiencePath { get; set; }

    /// Width/height of the ambience image at download time, so the art can be laid out at its
    /// true aspect ratio before its pixels are needed. 0 when unknown.
    public double AmbienceAspect { get; set; }
    public int Rarity { get; set; }

    /// <summary>
    /// A computed view of StatGoals; it stays in step with that list because it is never stored.
    /// </summary>
    public bool HasStatGoals => StatGoals.Count > 0;
    public string AmbienceAlt { get; set; } = "";

    /// Where in the bubble the host drew the art's focal point — 0–1 fractions (0.5/0.5 is
    /// dead centre, matching the CSS `50%` default).
    public double AmbienceFocalX { get; set; } = 0.5;

    /// 0.42, not 0.5: a focal point exported as zero is ordinary ("drawn at the very top") and
    /// reads the same as the field never existing at all, so it cannot be trusted as recorded.
    public double AmbienceFocalY { get; set; } = DefaultFocalY;

    public string CharacterId { get; set; } = "";
    public string Game { get; set; } = "";

    /// `Battle.AbyssEcho` — one of the variants `Variants` names. Empty for an ordinary page.
    public string Variant { get; set; } = "";

    /// Variant pages the profile links alongside Overview / Build.
    public IReadOnlyList<string> Variants { get; set; } = Array.Empty<string>();
    public string Name { get; set; } = "";

    /// Official spelling. May differ from `Name` when the localized fallback supplied the title.
    public string EnglishName { get; set; } = "";

    /// Nickname behind `Name` for a renameable title such as Traveler or Trailblazer. Empty for
    /// everyone else.
    public string NameGloss { get; set; } = "";
    public string ElementKey { get; set; } = "";

    /// For example "5★" or "5-star Star Rail"; the view appends "-star" as needed.
    public string RarityText { get; set; } = "";
    public string Element { get; set; } = "";
    public string WeaponType { get; set; } = "";

    /// Character-profile synopsis.
    public string Role { get; set; } = "";
    public string GameVersion { get; set; } = "";
    public IReadOnlyList<OverviewSkill> Skills { get; set; } = Array.Empty<OverviewSkill>();
    public IReadOnlyList<OverviewSetGroup> SetGroups { get; set; } = Array.Empty<OverviewSetGroup>();
    public IReadOnlyList<OverviewMainStat> MainStats { get; set; } = Array.Empty<OverviewMainStat>();

    /// Order follows priority.
    public IReadOnlyList<string> SubStats { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Paired with SubStats by index; missing entries show only the translated name.
    /// </summary>
    public IReadOnlyList<string> SubStatsEnglish { get; set; } = Array.Empty<string>();
    public IReadOnlyList<OverviewWeapon> Weapons { get; set; } = Array.Empty<OverviewWeapon>();

    /// Official teammate grids. Build falls back to signature pairings when this is empty.
    public IReadOnlyList<string> Teammates { get; set; } = Array.Empty<string>();
    public IReadOnlyList<OverviewTeammate> TeammateCards { get; set; } = Array.Empty<OverviewTeammate>();
    public IReadOnlyList<OverviewTeam> Teams { get; set; } = Array.Empty<OverviewTeam>();
    public IReadOnlyList<OverviewStatGoal> StatGoals { get; set; } = Array.Empty<OverviewStatGoal>();
    public bool LevelingIsAi { get; set; }
    public IReadOnlyList<OverviewTeamHost> TeamHosts { get; set; } = Array.Empty<OverviewTeamHost>();
    public IReadOnlyList<string> Leveling { get; set; } = Array.Empty<string>();
    public IReadOnlyList<OverviewHighlight> Highlights { get; set; } = Array.Empty<OverviewHighlight>();
    public IReadOnlyList<OverviewMaterial> MaterialsAscension { get; set; } = Array.Empty<OverviewMaterial>();
    public IReadOnlyList<OverviewMaterial> MaterialsSkills { get; set; } = Array.Empty<OverviewMaterial>();
    public IReadOnlyList<OverviewLink> Links { get; set; } = Array.Empty<OverviewLink>();
    public IReadOnlyList<OverviewGuideSection> Guide { get; set; } = Array.Empty<OverviewGuideSection>();

    public string PageUrlPl { get; set; } = "";
    public string PageUrlEn { get; set; } = "";

    /// The page URL in the chosen UI language, falling back to the other language when that one
    /// is missing.
    public string PageUrlFor(string uiLanguage)
    {
        // Example: Polish UI with PageUrlPl empty returns PageUrlEn; if both are empty the result
        // is "".
        string ideal = CharacterPageLink.IsPolish(uiLanguage) ? PageUrlPl : PageUrlEn;
        return !string.IsNullOrEmpty(ideal)
            ? ideal
            : (PageUrlPl.Length > 0 ? PageUrlPl : PageUrlEn) ?? "";
    }
    public string BuildNote { get; set; } = "";

    /// Tips/helpful-links/guide/materials have no native art, so the sheet hides the whole block
    /// when all are empty rather than printing its heading over nothing.
    public bool HasTips =>
        Highlights.Count > 0 || Links.Count > 0 || Guide.Count > 0
        || MaterialsAscension.Count > 0 || MaterialsSkills.Count > 0;

    /// Official build table (artifact sets, main/sub stats, weapons).
    public bool HasOfficialBuild { get; set; }

    /// Build content shown, whether official or AI — drives the Build tab.
    public bool HasBuild { get; set; }

    /// Whether Build content includes AI suggestions (for menu labels).
    public bool BuildIsAi { get; set; }

    /// Playstyle lines, one per mode.
    public IReadOnlyList<string> Playstyle { get; set; } = Array.Empty<string>();

    /// Any AI output on the overview: playstyle, an AI build, or an AI skill summary.
    public bool HasAi =>
        Playstyle.Count > 0
        || BuildIsAi
        || Skills.Any(s => s.AiSummary.Length > 0);

    /// "Element · Weapon", "Element", or "Weapon" — never a stray separator.
    public string Tagline =>
        string.Join(" · ", new[] { Element, WeaponType }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// Bilingual text for the clipboard. The build block appears only when HasOfficialBuild is set,
    /// so AI-only builds are left out.
    /// </summary>
    public string ToPlainText(Func<string, string>? label = null)
    {
        // A label callback that returns null for a key falls back to the built-in English heading.
        string Labelled(string key, string fallback) => label?.Invoke(key) ?? fallback;

        var sb = new System.Text.StringBuilder();
        // Empty parts are skipped, so the header never has a leading or doubled separator.
        sb.AppendLine(string.Join(" · ", new[] { Name, Element, WeaponType }
            .Where(s => !string.IsNullOrEmpty(s))));
        if (!string.IsNullOrEmpty(Role)) sb.AppendLine(Role);

        foreach (OverviewSkill skill in Skills)
        {
            sb.AppendLine();
            sb.AppendLine(Both(skill.EnglishName, skill.Name));
            // Short takes priority; the full description is used only when Short is empty.
            sb.AppendLine(string.IsNullOrEmpty(skill.Short) ? skill.Description : skill.Short);
        }

        if (HasOfficialBuild)
        {
            sb.AppendLine();
            sb.AppendLine(Labelled("Char_Section_Build", "Recommended build"));

            foreach (OverviewSetGroup g in SetGroups)
                sb.AppendLine($"{g.PiecesText}: {string.Join(g.Combine ? " + " : " / ", g.Options.Select(o => Both(o.EnglishName, o.Name)))}");
            foreach (OverviewMainStat m in MainStats)
                sb.AppendLine($"{m.Slot}: {string.Join(" / ", m.Stats.Select((s, i) => Both(i < m.EnglishStats.Count ? m.EnglishStats[i] : "", s)))}");
            if (SubStats.Count > 0)
                sb.AppendLine(string.Join(", ", SubStats.Select((s, i) =>
                    Both(i < SubStatsEnglish.Count ? SubStatsEnglish[i] : "", s))));
            if (Weapons.Count > 0)
                sb.AppendLine(string.Join(" / ", Weapons.Select(w => Both(w.EnglishName, w.Name))));
        }

        // This removes the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    private static string Both(string english, string translated)
    {
        // With no English name, the translated one stands alone, and a null becomes "".
        if (string.IsNullOrWhiteSpace(english))
            return translated ?? "";
        // Example: Both("Sword", "Miecz") gives "Sword (Miecz)". A case-insensitive match or a
        // blank translation yields just "Sword".
        return !string.IsNullOrWhiteSpace(translated)
            && !string.Equals(english, translated, StringComparison.OrdinalIgnoreCase)
            ? $"{english} ({translated})"
            : english;
    }
}
