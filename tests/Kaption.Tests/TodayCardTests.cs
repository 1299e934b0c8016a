/*
 * Tests the daily card for Genshin from its parts. TodayCardLoader.BuildAsync takes a
 * TodayCardRequest and a TodayCardSources bundle of delegates (schedule, showcase read, catalog,
 * week of events, stored readings) and builds the card, while FarmCardBuilder picks the farm
 * section's player state. FarmCardTrigger decides when the card appears, settling first and then
 * showing once per server day. FarmTodayData reads the site and the API through a local Loopback
 * server and caches per server day. StaminaSettings, TodayCardSettings and Config are
 * process-wide, so tests put them back in finally blocks, and the xUnit "config" collection keeps
 * them from running alongside other tests in that collection.
 */
using System.Text;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Assist;
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Stamina;
using GI_Subtitles.Services.Today;

namespace Kaption.Tests;

/// <summary>The today card: what it holds for a day, when it comes, and what it reads from the site and the API.</summary>
[Collection("config")]
public class TodayCardTests
{
    /// <summary>A Monday, 13:00 on the Europe server (UTC+1, its day rolls at 04:00 there).</summary>
    private static readonly DateTimeOffset Now = new(2030, 3, 11, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Looked up by id; its Id also builds the last-shown-day config key that the trigger test
    /// removes at the end.
    /// </summary>
    private static readonly GameManifest Genshin = GameRegistry.Current.Find("genshin");

    /// <summary>
    /// One talent domain as JSON with three books whose ids run id, id+1 and id+2 at rarity 2, 3
    /// and 4. For Freedom at 104301, Philosophies is 104303, which is the id the book icon URL is
    /// expected to carry.
    /// </summary>
    private static string Domain(string name, int city, string days, string series, int id) => $$"""
        {"kind":"talent","name":"{{name}}","city":{{city}},"days":[{{days}}],"items":[
          {"id":{{id}},"name":"Teachings of {{series}}","rarity":2},{"id":{{id + 1}},"name":"Guide to {{series}}","rarity":3},
          {"id":{{id + 2}},"name":"Philosophies of {{series}}","rarity":4}]}
        """;

    /// <summary>
    /// Freedom and Prosperity fall on days 1, 4 and 0 and Resistance on 2, 5 and 0. On Monday the
    /// card shows two books, and on Tuesday Amber, who needs only Freedom, has nothing to farm.
    /// </summary>
    private static readonly string ScheduleJson = $$"""
        {"schema":1,"game":"genshin","regions":[{"city":1,"name":"Mondstadt"},{"city":2,"name":"Liyue"}],"domains":[
          {{Domain("Forsaken Rift", 1, "1,4,0", "Freedom", 104301)}}, {{Domain("Taishan Mansion", 2, "1,4,0", "Prosperity", 104311)}},
          {{Domain("Cecilia Garden", 1, "2,5,0", "Resistance", 104304)}}]}
        """;

    private static readonly TodaySchedule Schedule = TodaySchedule.Parse(ScheduleJson)!;

    private static readonly CharacterCatalog Catalog = CharacterCatalog.Load(new MemoryStream(Encoding.UTF8.GetBytes("""
        {"schema":1,"game":"genshin","icon_base":{"character":"https://img.example/c/","material":"https://img.example/m/"},
         "icon_ext":{"character":".png","material":".png"},"characters":[
          {"id":"10000021","name":"Amber","icon":"amber","element":"Pyro","release_version":"1.0","release_date":"2020-09-28",
           "skills":[{"kind":"basic","name":"Sharpshooter"},{"kind":"skill","name":"Explosive Puppet"},{"kind":"ultimate","name":"Fiery Rain"}],
           "leveling":[1],"materials":{"skills":[{"name":"Teachings of Freedom","count":9}]}}]}
        """)), "genshin");

    /// <summary>
    /// Amber's talents: basic at 1, skill at 6 with a bonus of 3, and burst at 10. The expected
    /// steps are skill to 7 and basic to 2, so the bonus does not raise the target, and the burst
    /// at 10 gets no step.
    /// </summary>
    private const string ShowcaseJson = """
        {"game":"genshin","characters":[{"id":"10000021","name":"Amber","elementKey":"Pyro","level":80,
          "talents":[{"kind":"basic","level":1},{"kind":"skill","level":6,"bonus":3},{"kind":"ultimate","level":10}]}]}
        """;

    /// <summary>
    /// The json parameter lets a test swap in an empty roster, while the UID, day string and Now
    /// stay fixed.
    /// </summary>
    private static ShowcaseRoster Roster(string json = ShowcaseJson) => ShowcaseRoster.FromApi(json, "812345678", "2030-03-11", Now);

    /// <summary>
    /// Every source answers at once with canned data, and the showcase read is whatever the test
    /// passes. Of the three week entries, the card should keep only Lantern Rite, which ends two
    /// days after Now: the banner ending two weeks out and the starrail event are left off.
    /// </summary>
    private static TodayCardSources Sources(ShowcaseRead read, IReadOnlyList<AssistStoredReading>? seen = null) => new(
        _ => Task.FromResult(Schedule), (_, _, _) => Task.FromResult(read), () => Task.FromResult(Catalog),
        _ => Task.FromResult(TodayWeek.Parse($$"""
            {"schema":1,"pl":[],"en":[
              {"game":"genshin","kind":"event","title":"Lantern Rite","startsAt":"2030-03-01T00:00:00Z","endsAt":"2030-03-13T03:00:00Z","path":"/events/lantern"},
              {"game":"genshin","kind":"banner","title":"Later","endsAt":"2030-03-25T00:00:00Z","path":"/banners/later"},
              {"game":"starrail","kind":"event","title":"Elsewhere","endsAt":"2030-03-12T00:00:00Z","path":"/events/elsewhere"}]}
            """)!),
        _ => seen ?? []);

    [Fact]
    public async Task A_day_with_books_and_characters_holds_the_books_the_players_steps_stamina_resets_ending_and_what_was_seen()
    {
        // Stamina must be on and hold a reading taken an hour before Now, with 30 s to its next
        // point. The finally block below clears both so later tests start without it.
        StaminaSettings.Enabled = true;
        StaminaSettings.SaveReading("genshin", new StaminaReading(100, Now.AddHours(-1), 30));
        StaminaSettings.SaveSeen("genshin", Now.AddHours(-1));
        // Two stored readings: only the uid one is expected in card.Seen.
        var seen = new AssistStoredReading[]
        {
            new("a", "stamina", "100/200", null, Now.AddHours(-1)),
            new("a", "uid", "812345678", null, Now.AddMinutes(-5)),
        };
        // The day key comes from the same DayKey the trigger uses, for the Europe server.
        var request = new TodayCardRequest(Genshin, "europe", "812345678", TodayCardSettings.DayKey(Genshin, Now, "europe"), Now);

        TodayCardModel card;
        try { card = (await TodayCardLoader.BuildAsync(request, "en-US", Sources(new ShowcaseRead(Roster(), false), seen)))!; }
        finally { StaminaSettings.Forget("genshin"); StaminaSettings.Enabled = false; }

        var farm = card.Farm!;
        Assert.Equal(FarmPlayerState.Rows, farm.Player);
        // Mine counts the player's characters that need the series: Amber needs Freedom, and
        // nobody needs Prosperity.
        Assert.Equal(new[] { ("Freedom", 1), ("Prosperity", 0) }, farm.Books.Select(b => (b.Series, b.Mine)));
        Assert.Equal("https://img.example/m/UI_ItemIcon_104303.png", farm.Books[0].IconUrl);
        var amber = Assert.Single(farm.Rows);
        Assert.Equal("https://img.example/c/amber.png", amber.IconUrl);
        // The skill first (its levelling order), then the normal attack; the capped burst has no step.
        Assert.Equal(new[] { ("skill", 7, 2, 4, true), ("basic", 2, 0, 3, false) },
            amber.Steps.Select(s => (s.Kind, s.Target, s.Tier, s.Count, s.IsTop)));
        Assert.Equal("Philosophies of Freedom", amber.Steps[0].Item);

        // 30 s to the first point, then one every 480 s: 8 points in the hour since the reading.
        Assert.Equal((108, TodayStaminaState.Filling), (card.Stamina!.Value, card.Stamina.State));
        // Full comes after the first point plus 99 more, 100 points on top of 100: 30 + 99 × 480 =
        // 47,550 s after the reading.
        Assert.Equal(Now.AddHours(-1).AddSeconds(30 + 99 * 480), card.Stamina.FullAt);
        // Now is Monday 12:00 UTC, past that day's 03:00 UTC reset. The next daily reset is
        // therefore Tuesday 03:00, and the weekly one is the following Monday, 03:00 on the 18th.
        Assert.Equal(new DateTimeOffset(2030, 3, 12, 3, 0, 0, TimeSpan.Zero), card.Resets!.Daily);
        Assert.Equal(new DateTimeOffset(2030, 3, 18, 3, 0, 0, TimeSpan.Zero), card.Resets.Weekly);
        var ending = Assert.Single(card.Ending);
        Assert.Equal(("Lantern Rite", CharacterPageLink.Site + "/events/lantern"), (ending.Title, ending.Url));
        Assert.Equal(("uid", "812345678"), (Assert.Single(card.Seen).ReaderId, card.Seen[0].Value));
        Assert.True(card.WorthShowing);
    }

    [Fact]
    public void Each_player_state_comes_from_the_first_missing_piece()
    {
        // Monday's server day in Europe. Moving it a day later turns it into Tuesday.
        var day = ServerDay.At(Now, FarmServer.Europe);
        // The local helper keeps only the Player state. The catalog! lets a null catalog through
        // to test CatalogMissing.
        FarmPlayerState State(bool hasUid, ShowcaseRoster? roster, CharacterCatalog? catalog, bool unknown = false, ServerDay? on = null) =>
            FarmCardBuilder.Build(Schedule, on ?? day, Now, hasUid, roster, catalog!, "en-US", unknown).Player;

        // The UID is checked first: with a roster and catalog present, a missing UID still wins.
        Assert.Equal(FarmPlayerState.NoUid, State(false, Roster(), Catalog));
        // With no roster, the unknown flag separates UnknownUid (the API did not know the UID)
        // from Unavailable (the read failed otherwise).
        Assert.Equal(FarmPlayerState.UnknownUid, State(true, null, Catalog, unknown: true));
        Assert.Equal(FarmPlayerState.Unavailable, State(true, null, Catalog));
        // A roster with no characters comes before the catalog check.
        Assert.Equal(FarmPlayerState.ShowcaseEmpty, State(true, Roster("""{"game":"genshin","characters":[]}"""), Catalog));
        Assert.Equal(FarmPlayerState.CatalogMissing, State(true, Roster(), null));
        // On Tuesday only Cecilia Garden (Resistance) is open, and Amber needs nothing from it.
        Assert.Equal(FarmPlayerState.NothingToday, State(true, Roster(), Catalog, on: ServerDay.At(Now.AddDays(1), FarmServer.Europe)));

        // Without a UID the day's books still show; on Sunday only the player's own would.
        Assert.Equal(2, FarmCardBuilder.Build(Schedule, day, Now, false, null, Catalog, "en-US").Books.Count);
    }

    [Fact]
    public void The_trigger_waits_for_the_game_to_settle_in_front_and_comes_once_a_server_day()
    {
        var trigger = new FarmCardTrigger();
        var t = Now.UtcDateTime;
        var key = TodayCardSettings.DayKey(Genshin, Now, "europe");
        // The first tick in front starts the settle clock and does not fire.
        Assert.False(trigger.Tick(true, true, null, key, t));
        // Leaving the front restarts the settle time.
        Assert.False(trigger.Tick(true, false, null, key, t.AddSeconds(7)));
        // Back in front at 8 s, the clock starts over: 7 s later (15 s) it still waits, and 8 s
        // later (16 s) it fires.
        Assert.False(trigger.Tick(true, true, null, key, t.AddSeconds(8)));
        Assert.False(trigger.Tick(true, true, null, key, t.AddSeconds(15)));
        Assert.True(trigger.Tick(true, true, null, key, t.AddSeconds(16)));

        TodayCardSettings.SetLastShownDay(Genshin, key);
        // The same day key that was just recorded as shown does not fire again.
        Assert.False(trigger.Tick(true, true, TodayCardSettings.LastShownDay(Genshin), key, t.AddSeconds(17)));
        // The day rolls at the server's reset (04:00 in Europe, 03:00 UTC), not at midnight.
        Assert.Equal(key, TodayCardSettings.DayKey(Genshin, new DateTimeOffset(2030, 3, 12, 2, 59, 0, TimeSpan.Zero), "europe"));
        var next = TodayCardSettings.DayKey(Genshin, new DateTimeOffset(2030, 3, 12, 3, 0, 0, TimeSpan.Zero), "europe");
        // A new day key fires at once, since the game has already been settled in front.
        Assert.True(trigger.Tick(true, true, TodayCardSettings.LastShownDay(Genshin), next, t.AddSeconds(18)));
        // With the first flag false, the trigger never fires, even for a day not yet shown.
        Assert.False(trigger.Tick(false, true, null, next, t.AddSeconds(19)));
        // The last-shown day is persisted in Config under the prefix + game id, so it is removed
        // to keep other tests unaffected.
        Config.Remove(TodayCardSettings.LastShownDayPrefix + Genshin.Id);
        // TW, HK and MO reset with Asia.
        Assert.Equal(FarmServer.Asia, ServerDay.Parse("sar"));
    }

    [Fact]
    public async Task The_schedule_is_read_from_the_site_once_a_server_day_and_kept_when_the_site_fails()
    {
        using var site = new Loopback { Body = ScheduleJson };
        // Site reads use AppUrl, which is pointed at the API address, where the Loopback is
        // expected to answer.
        Config.Set("AppUrl", Config.Get<string>("ApiUrl"));
        // Without a stored schedule file, the first call has to go to the site.
        if (File.Exists(FarmTodayData.ScheduleFile)) File.Delete(FarmTodayData.ScheduleFile);
        try
        {
            var today = ServerDay.At(DateTimeOffset.UtcNow, FarmServer.Europe);
            Assert.Equal(3, (await FarmTodayData.ScheduleAsync(today))!.TalentDomains.Count);
            // A second call on the same server day comes from the cache, so the site still has
            // seen a single request.
            Assert.NotNull(await FarmTodayData.ScheduleAsync(today));
            Assert.Equal("/data/today/genshin.json", Assert.Single(site.Got).Path);

            site.Status = 500;
            // On a new day the site is asked again (two requests). It answers 500, and the stored
            // schedule is returned rather than null.
            Assert.NotNull(await FarmTodayData.ScheduleAsync(ServerDay.At(DateTimeOffset.UtcNow.AddDays(1), FarmServer.Europe)));
            Assert.Equal(2, site.Got.Count);
        }
        finally
        {
            Config.Remove("AppUrl");
        }
    }

    [Fact]
    public async Task A_uid_the_api_does_not_know_is_not_asked_again_that_day_and_another_failure_is_no_verdict()
    {
        using var api = new Loopback { Status = 404, Body = """{"error":"unknown_uid"}""" };
        // Clears any player result cached by an earlier test, so the first call below reaches the
        // API.
        FarmTodayData.ForgetPlayer();
        var day = ServerDay.At(DateTimeOffset.UtcNow, FarmServer.Europe);

        // A 404 whose error is unknown_uid is the only answer that gives Unknown, and that verdict
        // is cached for the day: the repeated call sends no request.
        Assert.Equal(ShowcaseRead.Unknown, await FarmTodayData.ShowcaseAsync("812345678", day, FarmServer.Europe));
        Assert.Equal(ShowcaseRead.Unknown, await FarmTodayData.ShowcaseAsync("812345678", day, FarmServer.Europe));
        Assert.Equal("/api/cards/genshin/812345678", Assert.Single(api.Got).Path);

        api.Body = """{"error":"not_found"}""";
        // A 404 with another error gives a null roster that is not Unknown, and it is not cached,
        // so the call below asks the API again.
        Assert.Equal(new ShowcaseRead(null!, false), await FarmTodayData.ShowcaseAsync("912345678", day, FarmServer.Europe));

        api.Status = 200;
        api.Body = ShowcaseJson;
        Assert.Equal("Amber", (await FarmTodayData.ShowcaseAsync("912345678", day, FarmServer.Europe)).Roster.Characters[0].Name);
        // Read once a server day: the cache answers.
        Assert.NotNull((await FarmTodayData.ShowcaseAsync("912345678", day, FarmServer.Europe)).Roster);
        // Three requests: one for the unknown UID, one for the not_found failure and one for the
        // success. The last call is answered from the cache.
        Assert.Equal(3, api.Got.Count);
        FarmTodayData.ForgetPlayer();
    }
}
