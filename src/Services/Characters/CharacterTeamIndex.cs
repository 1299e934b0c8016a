using System.Globalization;
using System.Runtime.CompilerServices;

namespace GI_Subtitles.Services.Characters;

/// <summary>
/// A team shown on another character's page (the host) that includes a given character,
/// with the team's index among the host's shown teams.
/// </summary>
public sealed class TeamHost
{
    public CharacterRecord Host { get; init; } = null!;
    public AiTeam Team { get; init; } = null!;
    public int TeamIndex { get; init; }
}

public static class CharacterTeamIndex
{
    /// <summary>
    /// One index per catalog instance, built on first use and released with the catalog.
    /// </summary>
    private static readonly ConditionalWeakTable<CharacterCatalog, Dictionary<string, IReadOnlyList<TeamHost>>> Indexes = new();

    /// <summary>
    /// Every team another character runs that includes this character, hosts newest first and
    /// teams in page order within a host. Built once per catalog.
    /// </summary>
    public static IReadOnlyList<TeamHost> HostsOf(CharacterCatalog? catalog, string characterId) =>
        catalog is not null && !string.IsNullOrEmpty(characterId)
        && Indexes.GetValue(catalog, Build).TryGetValue(characterId, out var hosts)
            ? hosts : [];

    /// <summary>
    /// The teams a page shows: those with at least two members found in the catalog, official
    /// teams first, then updater picks, then the rest. Shared by the rendered sections and the
    /// index so the shortcuts only ever point at teams that exist on their target.
    /// </summary>
    public static IReadOnlyList<AiTeam> ShownTeams(CharacterAi? ai, CharacterCatalog? catalog) =>
        ai is null || ai.Teams.Count == 0 || catalog is null ? [] :
        ai.Teams.Where(t => t.Members.Count(id => catalog.Find(id) is not null) >= 2)
            .OrderBy(t => SourceOrder(t.Source)).ToList();

    /// <summary>
    /// Lower sorts first; OrderBy is stable, so teams keep their page order within each source.
    /// </summary>
    internal static int SourceOrder(string? source) => source == "official" ? 0 : IsUpdaterPick(source) ? 1 : 2;

    /// <summary>
    /// Matches "ai" exactly or any "ai+..." source, not other strings starting with "ai".
    /// </summary>
    public static bool IsUpdaterPick(string? source) => source is "ai" || (source?.StartsWith("ai+", StringComparison.Ordinal) ?? false);

    private static Dictionary<string, IReadOnlyList<TeamHost>> Build(CharacterCatalog catalog)
    {
        var byMember = new Dictionary<string, List<TeamHost>>(StringComparer.Ordinal);
        foreach (var host in catalog.Characters)
        {
            // Per host, a member is listed once, at the first shown team that includes it, even if
            // later teams repeat it.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var shown = ShownTeams(host.Ai, catalog);
            for (var i = 0; i < shown.Count; i++)
            {
                foreach (var member in shown[i].Members)
                {
                    // The host is skipped on its own page, and members missing from the catalog
                    // are ignored.
                    if (member == host.Id || catalog.Find(member) is null || !seen.Add(member)) { continue; }
                    if (!byMember.TryGetValue(member, out var list)) { byMember[member] = list = new(); }
                    // TeamIndex is the position in ShownTeams, the same list the page renders, so
                    // it matches the team's place there.
                    list.Add(new() { Host = host, Team = shown[i], TeamIndex = i });
                }
            }
        }
        var result = new Dictionary<string, IReadOnlyList<TeamHost>>(StringComparer.Ordinal);
        foreach (var (member, hosts) in byMember)
        {
            hosts.Sort((a, b) => NewerFirst(a.Host, b.Host));
            result[member] = hosts;
        }
        return result;
    }

    // Newest first: by release date (records without one last), then version, then the id's
    // leading number, then the id itself.
    public static int NewerFirst(CharacterRecord a, CharacterRecord b)
    {
        var ad = a.ReleaseDate ?? "";
        var bd = b.ReleaseDate ?? "";
        if (ad != bd)
        {
            // Dates compare as ordinal strings, which orders correctly only for fixed-width forms
            // such as "2024-03-01"; the minus sign puts later dates first.
            return ad.Length == 0 ? 1 : bd.Length == 0 ? -1 : -string.CompareOrdinal(ad, bd);
        }
        // Arguments are swapped so higher versions come first: "4.10" beats "4.9" since parts
        // compare as numbers.
        var byVersion = CompareVersions(b.ReleaseVersion, a.ReleaseVersion);
        if (byVersion != 0) { return byVersion; }
        var byId = LeadingNumber(b.Id).CompareTo(LeadingNumber(a.Id));
        return byId != 0 ? byId : -string.CompareOrdinal(a.Id, b.Id);
    }

    private static int CompareVersions(string? x, string? y)
    {
        var a = Parts(x);
        var b = Parts(y);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            // Missing or non-numeric parts count as 0, so "2" equals "2.0" and "2.x".
            var d = (i < a.Length ? a[i] : 0) - (i < b.Length ? b[i] : 0);
            if (d != 0) { return Math.Sign(d); }
        }
        return 0;
    }

    private static int[] Parts(string? version) => (version ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries)
        .Select(p => int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0).ToArray();

    // The id's leading integer, or 0 when it has none.
    private static long LeadingNumber(string? id)
    {
        var end = 0;
        // Capped at 18 digits so the value fits in a long; "10000046abc" gives 10000046.
        while (end < (id ?? "").Length && end < 18 && char.IsDigit(id![end])) { end++; }
        return end > 0 && long.TryParse(((ReadOnlySpan<char>)id!).Slice(0, end), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }
}
