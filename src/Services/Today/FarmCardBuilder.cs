/*
 * Turns the server's domain schedule, the server day, the player's showcase and the character
 * catalog into one FarmCardModel. Build first narrows the schedule to domains of versions the
 * catalog has released by now. It then chooses a player state through a fixed chain of checks, and
 * plans talent rows only when a UID, a roster and a catalog are all present. From the plan it
 * builds one book per open domain, with the player's needed domains first, and character rows
 * capped at MaxRows, each with at most MaxStepsPerRow steps. IsReleased and CatalogVersionsOut
 * share the same release-date rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Services.Today;

/// Builds the "Today" farm card's presentation state: today's open domains
/// from the server schedule, read against the player's showcase roster and
/// the character catalog.
public static class FarmCardBuilder
{
    public const string PolishPath = "/pl/dzisiaj/";
    public const string EnglishPath = "/today/";

    /// The card model.
    public static FarmCardModel Build(TodaySchedule schedule, ServerDay day, DateTimeOffset now,
        bool hasUid, ShowcaseRoster? roster, CharacterCatalog catalog, string uiLanguage, bool unknownUid = false)
    {
        // A null catalog becomes the empty one, so the later Find and IconUrl calls and the
        // CatalogMissing check need no null tests.
        catalog ??= CharacterCatalog.Empty;
        IReadOnlySet<string> versions = CatalogVersionsOut(catalog, now);
        // live holds every domain of a released version and is what steps look up items in; open
        // is the subset open on today's weekday and decides which books appear and which domains
        // the planner may use.
        IReadOnlyList<TalentDomain> live = schedule.Live(versions);
        IReadOnlyList<TalentDomain> open = schedule.OpenOn(day.Weekday, versions);

        FarmPlayerState player;
        IReadOnlyList<TalentRow> rows = [];
        // The checks run in this order and the first one that matches names the state: a UID with
        // a null roster gives Unavailable even when the catalog is also empty.
        if (!hasUid) player = FarmPlayerState.NoUid;
        else if (unknownUid) player = FarmPlayerState.UnknownUid;
        else if (roster == null) player = FarmPlayerState.Unavailable;
        else if (roster.Characters.Count == 0) player = FarmPlayerState.ShowcaseEmpty;
        else if (catalog.IsEmpty) player = FarmPlayerState.CatalogMissing;
        else
        {
            // Characters whose release date is still ahead are kept out of the planner's catalog
            // by the same IsReleased rule that filtered the versions.
            IReadOnlyList<TalentEntry> entries = TalentFarmPlanner.Catalog(
                catalog.Characters, live, isReleased: c => IsReleased(c, now));
            // The open domain names go in as an ordinal set, so matching against step domains is
            // exact and case-sensitive.
            rows = TalentFarmPlanner.Plan(roster.Kept(), entries,
                new HashSet<string>(open.Select(d => d.Name), StringComparer.Ordinal));
            // A complete plan that yields no rows means the player has nothing to farm today, not
            // that data is missing.
            player = rows.Count > 0 ? FarmPlayerState.Rows : FarmPlayerState.NothingToday;
        }

        Dictionary<string, TalentDomain> domainByName = live.ToDictionary(d => d.Name, StringComparer.Ordinal);

        // The icon key uses the invariant culture, so item id 104301 always gives
        // "UI_ItemIcon_104301" whatever the system locale.
        string? ItemIconUrl(int id)
            => catalog.IconUrl(IconKind.Material, "UI_ItemIcon_" + id.ToString(CultureInfo.InvariantCulture));

        FarmStep ToStep(TalentStep s, int i)
        {
            // A step whose domain is not among the live domains still becomes a step, but with an
            // empty item and series and no icon.
            TalentDomain? d = domainByName.TryGetValue(s.Domain, out TalentDomain? found) ? found : null;
            return new FarmStep
            {
                Kind = s.Kind,
                Short = ShortOf(s),
                Level = s.Level,
                Target = s.Target,
                Bonus = s.Bonus,
                Tier = s.Tier,
                Count = s.Count,
                Crown = s.Crown,
                IsTop = s.Priority == 1,
                Item = d?.Items[s.Tier].Name ?? "",
                Series = d is not null ? Series(d) : "",
                IconUrl = d is not null ? ItemIconUrl(d.Items[s.Tier].Id) : null
            };
        }

        // How many of the player's characters need each domain.
        Dictionary<string, int> mineByDomain = rows
            .SelectMany(r => r.Steps.Select(s => (r.Id, s.Domain)))
            .Distinct().GroupBy(x => x.Domain)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        // The domains the player needs come first.
        List<FarmBook> books = [.. open
            .Where(d => day.Weekday != 0 || mineByDomain.ContainsKey(d.Name))
            .Select(d => new FarmBook
            {
                Domain = d.Name,
                Series = Series(d),
                Region = schedule.RegionName(d.City),
                Items = [.. d.Items.Select(i => i.Name)],
                IconUrl = ItemIconUrl(d.Items[2].Id),
                Mine = mineByDomain.TryGetValue(d.Name, out int mine) ? mine : 0
            })
            .OrderByDescending(b => b.Mine > 0)];

        // Showcase data is a fallback source for names and icons, keyed by character id; with no
        // roster it is simply empty.
        Dictionary<string, ShowcaseCharacter> showcaseById = roster == null
            ? [] : roster.Characters.ToDictionary(c => c.Id, StringComparer.Ordinal);

        // Names and icons come from the catalog where it has the character,
        // otherwise from the showcase.
        List<FarmRow> farmRows = [.. rows.Take(FarmCardModel.MaxRows).Select(r =>
        {
            showcaseById.TryGetValue(r.Id, out ShowcaseCharacter? showcase);
            CharacterRecord? entry = catalog.Find(r.Id);
            // The catalog icon wins. If the catalog has no record, or IconUrl gives null for it,
            // the showcase icon is used instead.
            string? icon = entry is not null
                ? catalog.IconUrl(IconKind.Character, entry.Icon)
                : null;
            icon ??= showcase?.Icon;
            // The name falls back from the catalog to the showcase and finally to the planner
            // row's own name, so it is never missing.
            return new FarmRow
            {
                Id = r.Id,
                Name = entry?.Name ?? showcase?.Name ?? r.Name,
                Element = entry?.Element ?? showcase?.Element ?? "",
                Level = r.Level,
                IconUrl = icon,
                Steps = [.. r.Steps.Take(FarmCardModel.MaxStepsPerRow).Select(ToStep)]
            };
        })];
        // MoreRows counts the planned rows the card cut off: with 9 planned rows and 6 kept it is
        // 3, and it is 0 when nothing was cut. The full-list link uses the Polish path when
        // CharacterPageLink.IsPolish accepts the UI language.
        return new FarmCardModel
        {
            Weekday = day.Weekday,
            Reset = day.Reset,
            Now = now,
            Books = books,
            Player = player,
            Rows = farmRows,
            MoreRows = Math.Max(0, rows.Count - farmRows.Count),
            FullListUrl = "https://subtitles.example" + (CharacterPageLink.IsPolish(uiLanguage) ? PolishPath : EnglishPath)
        };
    }

    /// A domain's series name - the first item's name without its
    /// "Teachings of the " / "Teachings of " prefix.
    public static string Series(TalentDomain d)
    {
        // An empty item list gives an empty series.
        string n = d.Items.Count > 0 ? d.Items[0].Name : "";
        // The longer prefix is tried first, so "Teachings of the X" gives "X" rather than "the X",
        // and "Teachings of Freedom" gives "Freedom".
        foreach (string p in new[] { "Teachings of the ", "Teachings of " })
        {
            if (n.StartsWith(p, StringComparison.Ordinal)) return n[p.Length..];
        }
        return n;
    }

    /// <summary>
    /// A short label supplied with the step wins. Otherwise basic, skill and ultimate map to NA, E
    /// and Q, and any other kind is shown as it is.
    /// </summary>
    private static string ShortOf(TalentStep s) => !string.IsNullOrEmpty(s.Short) ? s.Short
        : s.Kind switch { "basic" => "NA", "skill" => "E", "ultimate" => "Q", _ => s.Kind };

    /// A character whose announced release date is not yet reached is left
    /// out, or the card would ask the player to farm a character they cannot
    /// have yet. A missing or unreadable date counts as released.
    public static bool IsReleased(CharacterRecord c, DateTimeOffset now)
        => string.IsNullOrEmpty(c.ReleaseDate)
           || !DateTime.TryParseExact(c.ReleaseDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out DateTime date)
           || date <= now.UtcDateTime;

    /// Versions the catalog's characters come in - the released ones only.
    public static IReadOnlySet<string> CatalogVersionsOut(CharacterCatalog catalog, DateTimeOffset now)
    {
        HashSet<string> versions = new(StringComparer.Ordinal);
        foreach (CharacterRecord c in catalog.Characters)
        {
            // A version is only counted when it comes with a date. An undated character, which
            // IsReleased treats as released, adds no version.
            if (!string.IsNullOrEmpty(c.ReleaseVersion) && !string.IsNullOrEmpty(c.ReleaseDate) && IsReleased(c, now))
            {
                // The set is ordinal, so several characters of one version collapse to a single
                // entry.
                versions.Add(c.ReleaseVersion);
            }
        }
        return versions;
    }
}
