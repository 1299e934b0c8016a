/*
 * Tests the services behind the Characters page over a small sample catalog copied from the test
 * output into a game's data folder. It covers loading and its states, folded search, the overview
 * model built with a translation pack, team hosts, and reloading after the file changes on disk. A
 * second class checks how the build-card entry picks a uid: a remembered one first, otherwise one
 * read from the screen, which is then remembered. Catalogs are written to disk and read back
 * through the catalog service, whose load state is then looked up by game.
 */
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Cards;
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Services.Data;
using GI_Subtitles.Services.Translation;

namespace Kaption.Tests;

/// <summary>What the Characters page asks of the services, over the small catalog in Data/characters/.</summary>
public class CharacterPageTests
{
    private const string Game = "StarRail";

    /// <summary>
    /// Copies the sample catalog over any file already there and loads it once, on first use; later
    /// tests share the result.
    /// </summary>
    private static readonly Lazy<CharacterCatalog> Catalog = new(() =>
    {
        Directory.CreateDirectory(GameDataPaths.GameDir(Game));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "characters", "characters.json"), GameDataPaths.CharactersJson(Game), true);
        return CharacterCatalogService.GetAsync(Game).GetAwaiter().GetResult();
    });

    /// <summary>
    /// Writes the given JSON as the game's catalog, or writes nothing when it is null, then loads
    /// it synchronously.
    /// </summary>
    private static CharacterCatalog Load(string game, string? json)
    {
        Directory.CreateDirectory(GameDataPaths.GameDir(game));
        if (json != null) File.WriteAllText(GameDataPaths.CharactersJson(game), json);
        return CharacterCatalogService.GetAsync(game).GetAwaiter().GetResult();
    }

    [Fact]
    public void The_list_loads_and_a_missing_or_broken_file_tells_empty_from_error()
    {
        Assert.Equal(["Aria", "Bram", "Célia"], Catalog.Value.Characters.Select(c => c.Name));
        Assert.Equal(CatalogLoadState.Loaded, CharacterCatalogService.StateOf(Game));

        // No file is written for this game, so the catalog is empty and its state Missing.
        Assert.True(Load("Nobody", null).IsEmpty);
        Assert.Equal(CatalogLoadState.Missing, CharacterCatalogService.StateOf("Nobody"));
        // Cut-off JSON also loads empty, but with the state Unreadable, so the page can tell no
        // data from broken data.
        Assert.True(Load("Broken", "{\"schema\": 1, \"game\": ").IsEmpty);
        Assert.Equal(CatalogLoadState.Unreadable, CharacterCatalogService.StateOf("Broken"));
        // A catalog written for another game is refused rather than shown under this one.
        Assert.True(Load("Other", "{\"schema\": 1, \"game\": \"zzz\", \"characters\": [{\"id\": \"1\", \"name\": \"A\"}]}").IsEmpty);
    }

    [Fact]
    public void Search_folds_case_accents_and_the_polish_l()
    {
        // The page keeps each name folded and shows those holding the folded query.
        string[] Find(string query) => Catalog.Value.Characters
            .Where(c => CharacterNames.FoldForSearch(c.Name).Contains(CharacterNames.FoldForSearch(query)))
            .Select(c => c.Name).ToArray();
        // Folding drops the leading space and the capitals and turns é into e, so the query
        // matches one name only.
        Assert.Equal(["Célia"], Find(" CEL"));
        // After folding, "r" occurs in two of the names and not in the third.
        Assert.Equal(["Aria", "Bram"], Find("R"));
        Assert.Equal("lodz", CharacterNames.FoldForSearch("Łódź"));
    }

    [Fact]
    public void The_overview_holds_every_section_and_its_links()
    {
        var catalog = Catalog.Value;
        // A pack that maps key "1" from an English name to a Polish one, so the weapon shows the
        // translated name and keeps the English one beside it.
        var pack = new OptimizedMatcher(new Dictionary<string, string> { ["1"] = "Quiet Oath" }, new Dictionary<string, string> { ["1"] = "Cicha Przysięga" });
        var model = CharacterOverviewBuilder.Build(catalog.Find("1001"), catalog, new MatcherTranslationLookup(() => pack))!;

        Assert.Equal(["Cold Tap", "Winter Hymn", "First Snow"], model.Skills.Select(s => s.Name));
        Assert.Equal(["(Basic)", "(Ult)", "(E1)"], model.Skills.Select(s => s.Marker));
        Assert.Equal("Winter Hymn (Ult) lasts longer.", model.Skills[2].Description);
        Assert.Equal("Frost Band", model.SetGroups.Single().Options.Single().Name);
        Assert.Equal(["CRIT Rate"], model.MainStats.Single().Stats);
        Assert.Equal(["SPD", "ATK Percentage"], model.SubStats);
        Assert.Equal(("Cicha Przysięga", "Quiet Oath", "https://img.example/w/w1.png"),
            (model.Weapons[0].Name, model.Weapons[0].EnglishName, model.Weapons[0].IconUrl));
        Assert.Equal(["SPD", "ATK"], model.StatGoals.Select(g => g.Stat));
        Assert.Equal(["Char_Tip_Set", "Char_Tip_MainStats", "Char_Tip_Weapon", "Char_Tip_Leveling"], model.Highlights.Select(h => h.LabelKey));
        Assert.Equal(("Frost Shard", 12), (model.MaterialsAscension[0].Name, model.MaterialsAscension[0].Count));
        Assert.Equal("Lead with Winter Hymn (Ult).", model.Guide[0].Body);
        Assert.Equal(["Bram"], model.TeammateCards.Select(t => t.Name));

        // Links: https only; the site page is built from the slug; the team's rotation keeps its source.
        Assert.Equal(["https://guide.example/aria"], model.Links.Select(l => l.Url));
        Assert.Equal("https://character-guide.example/characters/honkai-star-rail/aria/", model.PageUrlFor("en-US"));
        Assert.Equal("https://guide.example/rot", model.Teams.Single().Rotations.Single().SourceUrl);
        Assert.Equal("https://img.example/c/aria.png", model.IconUrl);
    }

    [Fact]
    public void Team_hosts_are_the_other_characters_whose_teams_hold_this_one()
    {
        var catalog = Catalog.Value;
        // Without a translation lookup the model still has its team hosts: 1001 sits in exactly
        // one other character's team.
        var host = CharacterOverviewBuilder.Build(catalog.Find("1001"), catalog, null)!.TeamHosts.Single();
        Assert.Equal(("1002", "Bram", "Bram duo", "Main DPS"), (host.HostId, host.HostName, host.TeamName, host.Role));
        // Here hosting runs both ways: 1002's team holds 1001 and 1001's team holds 1002, while no
        // team holds 1003.
        Assert.Equal(["1001"], CharacterOverviewBuilder.Build(catalog.Find("1002"), catalog, null)!.TeamHosts.Select(h => h.HostId));
        Assert.Empty(CharacterOverviewBuilder.Build(catalog.Find("1003"), catalog, null)!.TeamHosts);
    }

    [Fact]
    public async Task A_catalog_rewritten_on_disk_is_reloaded()
    {
        // A game id of its own, so rewriting its file leaves the shared catalog alone.
        const string game = "zzz";
        const string one = "{\"schema\": 1, \"game\": \"zzz\", \"characters\": [{\"id\": \"1\", \"name\": \"A\"}]}";
        Assert.Single(Load(game, one).Characters);

        var changed = new TaskCompletionSource();
        // Completes the wait only for this game's change, comparing the name without regard to
        // case.
        Action<string> seen = g => { if (string.Equals(g, game, StringComparison.OrdinalIgnoreCase)) changed.TrySetResult(); };
        // The event is static, so the handler is removed in finally whatever the outcome.
        CharacterCatalogService.CatalogChanged += seen;
        try
        {
            // Adds a second character to the file on disk; the service should notice and raise the
            // event within 10 s.
            File.WriteAllText(GameDataPaths.CharactersJson(game), one.Replace("}]}", "}, {\"id\": \"2\", \"name\": \"B\"}]}"));
            await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally { CharacterCatalogService.CatalogChanged -= seen; }
        // After the event, the same call returns the reloaded two-character catalog.
        Assert.Equal(2, (await CharacterCatalogService.GetAsync(game)).Characters.Count);
    }
}

/// <summary>
/// Shares the config collection because these tests read and change the uids remembered in the
/// settings.
/// </summary>
[Collection("config")]
public class BuildCardEntryTests
{
    /// <summary>
    /// A screen read that finds nothing when given null and otherwise reads the given uid.
    /// </summary>
    private static Task<UidReadResult> Read(string? uid) =>
        Task.FromResult(new UidReadResult(uid, uid is null ? UidReadOutcome.NotFound : UidReadOutcome.Read, UidCorner.None, TimeSpan.Zero));

    [Fact]
    public async Task A_stored_uid_opens_its_card_without_reading_the_screen()
    {
        BuildCardMemory.Remember("StarRail", "812345678");
        // The read function throws, so the test only passes if the remembered uid skips the screen
        // read.
        var target = await BuildCardEntry.ResolveAsync("StarRail", "en-US", () => throw new InvalidOperationException("no read"));
        Assert.Equal(("https://belvarex.example/my-build/?game=starrail&uid=812345678", UidSource.Stored),
            (target.Url, target.Source));
    }

    [Fact]
    public async Task Without_a_stored_uid_the_screen_is_read_and_its_uid_kept()
    {
        // Clears any remembered uid so that the screen has to be read.
        Config.Remove(BuildCardMemory.KeyFor("zzz"));
        // Nothing is read, so the link carries no uid and points at the pl-PL page for the game.
        var none = await BuildCardEntry.ResolveAsync("zzz", "pl-PL", () => Read(null));
        Assert.Equal(("https://belvarex.example/pl/moj-build/?game=zzz", UidSource.None, UidReadOutcome.NotFound),
            (none.Url, none.Source, none.ReadOutcome));

        // A uid read from the screen is used and remembered for next time.
        var read = await BuildCardEntry.ResolveAsync("zzz", "pl-PL", () => Read("1234567890"));
        Assert.Equal(("1234567890", UidSource.Screen), (read.Uid, read.Source));
        Assert.Equal("1234567890", BuildCardMemory.Recall("zzz"));

        // A game with no card reads nothing and links without a game.
        var wuwa = await BuildCardEntry.ResolveAsync("wuwa", "en-US", () => throw new InvalidOperationException("no read"));
        // The read function would throw, so it is never called here, and ReadOutcome stays null.
        Assert.Equal(("https://belvarex.example/my-build/", (UidReadOutcome?)null), (wuwa.Url, wuwa.ReadOutcome));
    }
}
