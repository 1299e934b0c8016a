/*
 * Turns page ids, section names and old numeric tab indexes into a (page, section) pair for the
 * settings shell. Resolve trims the id and looks it up in Map, ignoring case. ResolveLegacyIndex
 * reads the name at that position in LegacyTabs and passes it through Resolve, so every legacy
 * name needs a key in Map.
 */
namespace GI_Subtitles.Views.Shell;

/// <summary>
/// Shell page ids and the deep link vocabulary. External callers may keep using the
/// older numeric tab indexes; this keeps that protocol working while page ids grow.
/// </summary>
public static class SettingsNavigation
{
    public const string Home = "Dashboard";
    public const string Game = "Game";
    public const string Look = "Appearance";
    public const string Hotkeys = "Hotkeys";
    public const string Characters = "Characters";
    public const string Help = "Help";

    // Deep-link sections.
    public const string SectionPacks = "Packs";
    public const string SectionRegion = "Region";
    public const string SectionAdvanced = "Advanced";
    public const string SectionCommunity = "Community";
    public const string SectionLog = "Log";

    public static readonly IReadOnlyList<string> Pages = new[]
    {
        Home, Game, Look, Hotkeys, Characters, Help,
    };

    /// <summary>Legacy numeric tab index meaning, kept for API compatibility.</summary>
    public static readonly IReadOnlyList<string> LegacyTabs = new[]
    {
        "Dashboard", "Regions", "Appearance", "General", "Hotkeys",
        "Translations", "Characters", "Community", "Logs",
    };

    /// <summary>
    /// Several aliases can point to one page. Old tabs that now live inside Game or Help come back
    /// with a section, for example "Logs" gives (Help, Log).
    /// </summary>
    private static readonly Dictionary<string, (string Page, string? Section)> Map =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Dashboard"] = (Home, null),
            ["Home"] = (Home, null),
            ["Start"] = (Home, null),
            ["Game"] = (Game, null),
            ["Translations"] = (Game, SectionPacks),
            ["Regions"] = (Game, SectionRegion),
            ["General"] = (Game, SectionAdvanced),
            ["Appearance"] = (Look, null),
            ["Hotkeys"] = (Hotkeys, null),
            ["Characters"] = (Characters, null),
            ["Help"] = (Help, null),
            ["Community"] = (Help, SectionCommunity),
            ["Logs"] = (Help, SectionLog),
        };

    /// <summary>
    /// Example: " regions " is trimmed to "Regions" and yields (Game, Region). A blank or unknown
    /// id returns a null page, so callers must check Page.
    /// </summary>
    public static (string Page, string? Section) Resolve(string id) =>
        string.IsNullOrWhiteSpace(id) || !Map.TryGetValue(id.Trim(), out var value)
            ? (null!, null)
            : value;

    /// <summary>
    /// Example: index 5 is "Translations", which gives (Game, Packs). An index of -1, or 9 and
    /// above, gives a null page.
    /// </summary>
    public static (string Page, string? Section) ResolveLegacyIndex(int index) =>
        index < 0 || index >= LegacyTabs.Count ? (null!, null) : Resolve(LegacyTabs[index]);
}
