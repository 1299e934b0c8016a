namespace GI_Subtitles.Services.Characters;

/// <summary>One step of a character's talent run: the next level you can reach if you farm today.</summary>
public sealed record TalentStep(string Kind, string Short, int Level, int Target, int Bonus, int Tier, int Count, bool Crown, int? Priority, string Domain);

/// <summary>One character's planner calendar row: the steps you can work on today, best first.</summary>
public sealed record TalentRow(string Id, string Name, string Icon, int Level, IReadOnlyList<TalentStep> Steps, int? Best);

/// <summary>
/// Where your talent books drop, and when. Pure enough to test: no time is kept here and the
/// character data is handed in by the reader.
/// </summary>
public static class TalentFarmPlanner
{
    /// <summary>Every talent this game levels has the same top level: maxing one is the goal.</summary>
    public const int TalentMax = 10;

    /// <summary>The talent kinds the planner levels, in the game's own order.</summary>
    public static readonly IReadOnlyList<string> TalentKinds = ["basic", "skill", "ultimate"];

    /// <summary>What reaching a talent level takes: the tier of book, how many of them, and whether a crown is needed too.</summary>
    public static readonly IReadOnlyDictionary<int, (int Tier, int Count, bool Crown)> Steps = new Dictionary<int, (int, int, bool)>
    {
        // Keys are target levels, 2 through 10; level 1 is the starting level, so no step leads to
        // it. Tier 0 is the lowest book.
        [2] = (0, 3, false),
        [3] = (1, 2, false),
        [4] = (1, 4, false),
        [5] = (1, 6, false),
        [6] = (1, 9, false),
        [7] = (2, 4, false),
        [8] = (2, 6, false),
        [9] = (2, 12, false),
        [10] = (2, 16, true),
    };

    /// <summary>How often a domain's drop rotation recurs: its smallest active day, or a week.</summary>
    private static int Rotation(TalentDomain d) => d.Days.Where(x => x != 0).DefaultIfEmpty(7).Min();

    /// <summary>
    /// The domains that carry at least one of the given materials, matched by name or by icon,
    /// soonest to reappear first. An empty list means the matches lie in more than one city.
    /// </summary>
    public static IReadOnlyList<TalentDomain> BookDomains(IReadOnlyList<MaterialRef> materials, IReadOnlyList<TalentDomain> domains)
    {
        materials ??= [];
        // Missing names become the empty string so the set holds no null.
        var names = new HashSet<string>(materials.Select(m => m.Name ?? ""), StringComparer.Ordinal);
        // An icon matches when its source contains "UI_ItemIcon_<id>."; the trailing dot keeps id
        // 12 from matching 123.
        var images = materials.Select(m => m.Image ?? "").ToList();

        var chosen = domains
            .Where(d => d.Items.Any(i => names.Contains(i.Name) ||
                                         images.Any(src => src.Contains($"UI_ItemIcon_{i.Id}.", StringComparison.Ordinal))))
            .ToList();
        // Books spread over more than one city cannot be planned as one rotation, so the whole
        // answer is dropped rather than a partial list returned.
        if (chosen.Select(d => d.City).Distinct().Count() > 1)
            return [];
        // A domain open every 2 days sorts before one open every 3; a domain with no active days
        // counts as 7.
        return chosen.OrderBy(Rotation).ToList();
    }

    /// <summary>
    /// The talent kinds in the importer's priority order (0-based positions into the skill
    /// kinds), dropping any position out of range, any kind that isn't a talent and any repeat.
    /// </summary>
    public static IReadOnlyList<string> PriorityKinds(IReadOnlyList<string> skillKinds, IReadOnlyList<int> positions)
    {
        var kinds = new List<string>();

        if (positions is null || skillKinds is null)
            return kinds;
        foreach (var p in positions)
        {
            // Out-of-range positions are skipped, not thrown, so a stale priority list still
            // yields the kinds it can.
            if (p < 0 || p >= skillKinds.Count)
                continue;
            var kind = skillKinds[p];
            // Kinds that are not talents and repeats are dropped, so a position list like 0, 0, 1
            // gives at most two kinds.
            if (kind is not null && TalentKinds.Contains(kind) && !kinds.Contains(kind))
                kinds.Add(kind);
        }
        return kinds;
    }

    /// <summary>
    /// The book a talent needs to reach <paramref name="target"/>: the books take turns level by
    /// level, starting with the first at level 2. Null when there are no books.
    /// </summary>
    public static string BookFor(IReadOnlyList<string> books, int target)
    {
        if (books is null || books.Count == 0)
            return null;
        if (books.Count == 1)
            return books[0];
        var count = books.Count;
        // With 3 books, target 2 takes book 0, target 5 takes book 0 again, target 6 takes book 1;
        // the double modulo keeps targets below 2 from giving a negative index.
        return books[((target - 2) % count + count) % count];
    }

    /// <summary>
    /// Builds the per-character calendar: every kept character in the catalog lists each next
    /// talent step whose book is open, ordered by the importer's priority, then the game's talent
    /// order. Rows come best priority first, then higher character level, then kept order.
    /// </summary>
    public static IReadOnlyList<TalentRow> Plan(IReadOnlyList<KeptCharacter> characters, IReadOnlyList<TalentEntry> catalog, IReadOnlySet<string> open)
    {
        var byId = new Dictionary<string, TalentEntry>(StringComparer.Ordinal);
        // A repeated id keeps its first entry instead of throwing.
        foreach (var c in catalog ?? [])
            byId.TryAdd(c.Id, c);

        var rows = new List<(TalentRow Row, int Seq)>();
        for (var seq = 0; seq < (characters?.Count ?? 0); seq++)
        {
            var kept = characters[seq];
            if (kept is null || !byId.TryGetValue(kept.Id ?? "", out var entry))
                continue;

            var steps = new List<TalentStep>();
            foreach (var talent in kept.Talents ?? [])
            {
                // Talents already at the cap have no next step; a level below 1 is not a real
                // talent level.
                if (!TalentKinds.Contains(talent.Kind) || talent.Level < 1 || talent.Level >= TalentMax)
                    continue;
                var target = talent.Level + 1;
                // A step is listed only when today's open set holds its exact book name; a missing
                // book or level table entry drops it too.
                if (BookFor(entry.Books, target) is not { } book || !Steps.TryGetValue(target, out var step) || !open.Contains(book))
                    continue;
                // A negative bonus is shown as 0.
                var bonus = Math.Max(0, talent.Bonus);
                var order = IndexOf(entry.Order, talent.Kind);
                // Priority is 1-based so that null, meaning unranked, can sort after every ranked
                // step.
                steps.Add(new TalentStep(talent.Kind, talent.Short, talent.Level, target, bonus, step.Tier, step.Count, step.Crown,
                                         order >= 0 ? order + 1 : null, book));
            }
            if (steps.Count == 0)
                continue;

            // Unranked steps sort last; ties fall back to basic, skill, ultimate.
            var ordered = steps.OrderBy(s => s.Priority ?? int.MaxValue).ThenBy(s => IndexOf(TalentKinds, s.Kind)).ToList();
            // A row's best priority is that of its first ordered step, so rows sort by their most
            // urgent talent.
            rows.Add((new TalentRow(entry.Id, entry.Name, entry.Icon, kept.Level, ordered, ordered[0].Priority), seq));
        }

        return rows
            .OrderBy(r => r.Row.Best ?? int.MaxValue).ThenByDescending(r => r.Row.Level).ThenBy(r => r.Seq)
            .Select(r => r.Row)
            .ToList();
    }

    /// <summary>The planner's entries for every released character: its talent priority order and the domains of its talent books; characters whose books match no domain are left out.</summary>
    public static IReadOnlyList<TalentEntry> Catalog(
        IEnumerable<CharacterRecord> characters,
        IReadOnlyList<TalentDomain> domains,
        Func<CharacterRecord, bool> isReleased,
        Func<CharacterRecord, string> icon = null)
    {
        var entries = new List<TalentEntry>();
        foreach (var c in characters ?? [])
        {
            if (c is null || !isReleased(c))
                continue;
            // The dot is added so the icon name meets the same "UI_ItemIcon_<id>." pattern as full
            // image paths.
            var books = BookDomains((c.Materials?.Skills ?? []).Select(m => new MaterialRef(m.Name, m.Icon + ".")).ToList(), domains)
                .Select(d => d.Name)
                .ToList();
            if (books.Count == 0)
                continue;
            // The character's own levelling order wins; the AI skill priority is used only when
            // that list is empty.
            IReadOnlyList<int> priority = c.Leveling.Count > 0 ? c.Leveling : c.Ai?.Priority?.Skills ?? [];
            var order = PriorityKinds(c.Skills.Select(s => s.Kind).ToList(), priority);
            entries.Add(new TalentEntry(c.Id, c.Name, icon?.Invoke(c), order, books));
        }
        return entries;
    }

    /// <summary>First position of <paramref name="value"/> in a list, or -1.</summary>
    private static int IndexOf(IReadOnlyList<string> list, string value)
    {
        for (var i = 0; i < list.Count; i++)
            if (string.Equals(list[i], value, StringComparison.Ordinal))
                return i;
        return -1;
    }
}
