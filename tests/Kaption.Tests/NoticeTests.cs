/*
 * Tests the notice system. A gate decides, check by check, whether a notice may show now, and
 * counts each day's shows in a ledger. A start-up planner picks between the news and the day
 * notice. The tests also cover the shipped what's-new catalogue, a day notice built from today's
 * schedule, and new-story offers raised by dictionary-sync version changes. Finally, a guess-game
 * standing poller reads a local server, and its delivery holds a notice until the gate allows it.
 */
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Guess;
using GI_Subtitles.Services.Network;
using GI_Subtitles.Services.Notices;
using GI_Subtitles.Services.Notices.WhatsNew;
using GI_Subtitles.Services.Today;
using GI_Subtitles.Services.Translation;

namespace Kaption.Tests;

/// <summary>The notices: the shared gate, the start's pick, the news catalogue, the day notice, new stories and the guess game.</summary>
[Collection("config")]
public class NoticeTests
{
    /// <summary>
    /// Fake ledger allowing two shows a day at least 45 seconds apart; Save keeps the day key and
    /// count that the gate writes, so the test can read them back.
    /// </summary>
    private sealed class Ledger : INoticeLedger
    {
        public int MaxPerDay => 2;
        public TimeSpan Gap => TimeSpan.FromSeconds(45);
        public string Day { get; private set; } = null!;
        public int Count { get; private set; }
        public void Save(string day, int count) => (Day, Count) = (day, count);
    }

    [Fact]
    public void The_gate_answers_in_order_and_counts_the_day_in_its_ledger()
    {
        // Ask gives each call a time in seconds after the noon base. Its screen lambda counts its
        // own calls in reads and defaults to a screen that is not translating, has no game in
        // front and has 5 as its third value, which passes every screen check.
        var ledger = new Ledger();
        var gate = new NoticeGate(ledger);
        var now = new DateTimeOffset(2025, 6, 2, 12, 0, 0, TimeSpan.Zero);
        var reads = 0;
        NoticeGateResult Ask(NoticeKind kind, int seconds, NoticeScreen? screen = null, bool enabled = true, bool shown = false) =>
            gate.Ask(kind, enabled, shown, now.AddSeconds(seconds), () => { reads++; return screen ?? new(false, false, 5); });

        // Disabled and already-shown-today are answered before the screen is read, so reads is
        // still 0 after both.
        Assert.Equal(NoticeGateResult.Disabled, Ask(NoticeKind.Day, 0, enabled: false));
        Assert.Equal(NoticeGateResult.KindShownToday, Ask(NoticeKind.Day, 0, shown: true));
        Assert.Equal(0, reads);
        // The screen checks run in this order: translating, game in front, then the third value,
        // where 2 yields WindowsBusy and the default 5 does not.
        Assert.Equal(NoticeGateResult.Translating, Ask(NoticeKind.Guess, 0, new(true, false, 5)));
        Assert.Equal(NoticeGateResult.GameInFront, Ask(NoticeKind.Guess, 0, new(false, true, 5)));
        Assert.Equal(NoticeGateResult.WindowsBusy, Ask(NoticeKind.Guess, 0, new(false, false, 2)));
        // The waiting guess notice holds back the kinds ranked below it, not those above.
        Assert.Equal(NoticeGateResult.Outranked, Ask(NoticeKind.Day, 0));
        // Stamina gets Show with the guess still waiting, so it ranks above Guess; Shown then
        // saves today's DayOf key with count 1 through the ledger.
        Assert.Equal(NoticeGateResult.Show, Ask(NoticeKind.Stamina, 0));
        gate.Shown(NoticeKind.Stamina, now);
        Assert.Equal((NoticeGate.DayOf(now), 1), (ledger.Day, ledger.Count));
        // Ten seconds after a show is inside the 45-second gap, so the answer is TooSoon.
        Assert.Equal(NoticeGateResult.TooSoon, Ask(NoticeKind.Guess, 10));

        // Withdraw drops the waiting guess, so Day at 60 seconds is no longer outranked and the
        // gap has passed.
        gate.Withdraw(NoticeKind.Guess);
        Assert.Equal(NoticeGateResult.Show, Ask(NoticeKind.Day, 60));
        gate.Shown(NoticeKind.Day, now.AddSeconds(60));
        // Two shows today reach MaxPerDay, so Guess at 200 seconds is capped although the gap is
        // long past.
        Assert.Equal(NoticeGateResult.CapReached, Ask(NoticeKind.Guess, 200));
        // 86400 seconds later DayOf gives another day, and the cap no longer holds.
        Assert.Equal(NoticeGateResult.Show, Ask(NoticeKind.Guess, 86400));
    }

    [Fact]
    public void The_start_tells_the_news_on_the_card_or_once_by_the_tray_and_else_the_day()
    {
        // Waiting news goes on the card when the window is shown, whatever the tray did. Otherwise
        // it goes once by the tray. If the tray already told it, or there is no news, the day
        // notice is picked.
        Assert.Equal(StartNoticeKind.NewsCard, StartNoticePlanner.Pick(newsWaiting: true, windowShown: true, trayToldNews: true));
        Assert.Equal(StartNoticeKind.NewsTray, StartNoticePlanner.Pick(true, false, false));
        Assert.Equal(StartNoticeKind.Day, StartNoticePlanner.Pick(true, false, true));
        Assert.Equal(StartNoticeKind.Day, StartNoticePlanner.Pick(false, true, false));
        // If the card was presented, the tray step is CardSaidIt even with rows left; otherwise it
        // is Send while rows remain and NothingLeft at zero.
        Assert.Equal(StartNoticePlanner.NewsTrayStep.CardSaidIt, StartNoticePlanner.NewsTray(cardPresented: true, rowsLeft: 2));
        Assert.Equal(StartNoticePlanner.NewsTrayStep.Send, StartNoticePlanner.NewsTray(false, 1));
        Assert.Equal(StartNoticePlanner.NewsTrayStep.NothingLeft, StartNoticePlanner.NewsTray(false, 0));

        // The day notice: once a day, not on a day the start spent on the news, and after any other waiting notice.
        Assert.Equal(DayNoticeStep.Show, DayNoticeRule.Next(true, "2025-06-01", "2025-06-02", null, false, true));
        // Same second and third day: the notice already went out today, so Idle.
        Assert.Equal(DayNoticeStep.Idle, DayNoticeRule.Next(true, "2025-06-02", "2025-06-02", null, false, true));
        // The fourth argument equal to today gives StartSpent, though the day notice itself was
        // last shown on an earlier day.
        Assert.Equal(DayNoticeStep.StartSpent, DayNoticeRule.Next(true, "2025-06-01", "2025-06-02", "2025-06-02", false, true));
        // With the fifth flag set the rule answers Wait, even with no previous day and an older
        // fourth argument.
        Assert.Equal(DayNoticeStep.Wait, DayNoticeRule.Next(true, null, "2025-06-02", "2025-06-01", true, true));
    }

    [Fact]
    public void The_shipped_catalogue_loads_whole_with_one_entry_per_feature_in_both_languages()
    {
        // The embedded resource is parsed directly so the skipped entries can be checked; Default
        // must then hold the same ids in the same order.
        using var stream = typeof(WhatsNewCatalog).Assembly.GetManifestResourceStream(WhatsNewCatalog.ResourceName)!;
        var parsed = WhatsNewCatalog.Parse(new StreamReader(stream).ReadToEnd(), out var skipped);

        Assert.Empty(skipped);
        var shipped = WhatsNewCatalog.Default.Entries;
        Assert.Equal(parsed.Entries.Select(e => e.Id), shipped.Select(e => e.Id));
        // Sorted feature lists must match, so a missing feature or a feature listed twice fails.
        Assert.Equal(WhatsNewFeatures.Known.Order(), shipped.Select(e => e.Feature!).Order());
        // Every entry carries both languages, and any requirement or action it names is one of the
        // known ones.
        Assert.All(shipped, e => Assert.True(e.English is not null && e.Polish is not null
            && (e.Requires is null || WhatsNewRequirements.Known.Contains(e.Requires))
            && (e.Action is null || WhatsNewActions.Known.Contains(e.Action))));
    }

    [Fact]
    public async Task The_day_notice_is_built_from_the_today_sources_it_is_handed()
    {
        var genshin = GameRegistry.Current.FindByWireId("genshin");
        // The request is captured for one game at noon UTC on a Monday, which is the day named in
        // the expected title.
        var request = DayNoticeRequest.Capture([genshin], genshin, "europe", null!, _ => null, _ => null, "en-US",
            new DateTimeOffset(2025, 6, 2, 12, 0, 0, TimeSpan.Zero));
        var books = new[] { new DomainItem(1, "Teachings of Freedom", 2), new DomainItem(2, "Guide to Freedom", 3), new DomainItem(3, "Philosophies of Freedom", 4) };
        // The domain lists all seven day numbers, so it is open whatever the day; its three books
        // share their last word.
        var schedule = new TodaySchedule { Regions = [(1, "Mondstadt")], TalentDomains = [new TalentDomain("Forsaken Rift", 1, [0, 1, 2, 3, 4, 5, 6], books)] };
        // The other sources give nothing: no showcase, an empty character catalogue, a null week
        // and an empty list.
        var sources = new TodayCardSources(_ => Task.FromResult(schedule), (_, _, _) => Task.FromResult(ShowcaseRead.None),
            () => Task.FromResult(CharacterCatalog.Empty), _ => Task.FromResult<TodayWeek>(null!), _ => []);

        // The filter accepts everything and the translator returns the English text, so the
        // expected strings are the English forms.
        var text = await DayNoticeLoader.BuildAsync(request, sources, _ => true, (_, english) => english);

        Assert.NotNull(text);
        Assert.Equal(genshin.Name + " today, Monday", text.Title);
        // The body names only the word the three book titles share, then asks the user to save a
        // UID.
        Assert.Equal("Talent books open today: Freedom. Save your UID in Kaption to see who they are for.", text.Body);
        Assert.True(text.OpensCard);
    }

    /// <summary>
    /// In-memory list store: Read returns an empty list for an unknown key, and Write replaces the
    /// whole list.
    /// </summary>
    private sealed class Store : INewStoryStore
    {
        private readonly Dictionary<string, IReadOnlyList<string>> _lists = new();
        public bool Enabled => true;
        public IReadOnlyList<string> Read(string key) => _lists.GetValueOrDefault(key, []);
        public void Write(string key, IReadOnlyList<string> values) => _lists[key] = values;
    }

    [Fact]
    public void A_sync_that_moves_a_games_version_offers_one_new_story_until_it_is_dismissed()
    {
        // The first change moves the minor version and is the only one expected to become a story.
        var result = new DictionarySyncResult();
        result.VersionChanges.Add(new PackVersionChange("Genshin", "pl", "6.5-1", "6.6-1"));
        // A rebuild within the version, and a pack in another language, are no new story.
        result.VersionChanges.Add(new PackVersionChange("Genshin", "pl", "6.6-1", "6.6-2"));
        result.VersionChanges.Add(new PackVersionChange("starrail", "en", "3.1", "3.2"));
        var notices = new NewStoryNotices(new Store());
        var now = DateTimeOffset.UtcNow;

        // The game comes out lower-cased and the version as major and minor only; offering the
        // same changes again yields nothing.
        var story = Assert.Single(notices.Offer(result.VersionChanges, now));
        Assert.Equal(("genshin", new GameVersion(6, 6)), (story.Game, story.Version));
        Assert.Empty(notices.Offer(result.VersionChanges, now));
        // Current keeps returning the offered story until it is dismissed.
        Assert.Equal(story.Id, notices.Current(now)?.Id);
        // PageUrl puts the game and the version, joined by hyphens, into the template's {0} slot.
        Assert.Equal("https://story-site.example/genshin-6-6", NewStoryText.PageUrl(NewStoryText.SiteOrigin + "{0}", story));
        // Acknowledges is false before dismissal, then true only for the new_version kind, not for
        // revision.
        Assert.False(notices.Acknowledges("genshin", "6.6", "new_version"));

        notices.Dismiss(story);
        Assert.Null(notices.Current(now));
        Assert.True(notices.Acknowledges("genshin", "6.6", "new_version"));
        Assert.False(notices.Acknowledges("genshin", "6.6", "revision"));
    }

    /// <summary>
    /// Builds the server's reply for one month's board: the given rank and count ahead, the player
    /// above at rank minus one with fixed points, and a 30-minute poll.
    /// </summary>
    private static string Standing(int rank, int ahead) =>
        $$$"""{"period":"2025-06","global":{"rank":{{{rank}}},"points":40,"players":50,"ahead":{{{ahead}}},"above":{"rank":{{{rank - 1}}},"name":"Ayla","points":45}},"poll":{"minutes":30}}""";

    [Fact]
    public async Task A_pass_read_from_the_server_gives_one_notice_held_while_translating_or_over_the_game()
    {
        // Local server answering every request with Body; the poller's request uses session-1 and
        // a since value built from the current baselines.
        using var server = new Loopback { Body = Standing(3, 2) };
        var baselines = GuessBaselines.Empty;
        GuessStanding? read = null;
        using var poller = new GuessStandingPoller(
            ct => new BelvarexApiClient().GetGuessStandingAsync("session-1", "", GuessOvertakeRule.Since(baselines, ""), ct),
            () => true, GuessNotifySettings.Schedule);
        // Each read standing is kept in read for the delivery step below.
        poller.StandingRead += s => read = s;
        var delivery = new GuessNoticeDelivery();
        async Task<GuessOvertake?> Poll()
        {
            Assert.Equal(GuessPollOutcome.Read, await poller.PollOnceAsync(CancellationToken.None));
            // Read compares the standing with the baselines, returns the updated baselines, and
            // hands back any overtake through passed; the text builder keeps the English.
            baselines = delivery.Read(baselines, read, "", "2025-06-02", null, o => GuessNoticeText.Build(o, (_, english) => english), out var passed);
            return passed;
        }

        // The first read has no earlier rank to compare with, so nothing passes; the request
        // carries since=global, and the poller's interval comes from the reply's 30 poll minutes.
        Assert.Null(await Poll());
        Assert.Contains("since=global", server.Got.Single().Path);
        Assert.Equal(TimeSpan.FromMinutes(30), poller.Schedule.Interval);
        // Down to #5 with four ahead on points: passed from #3.
        server.Body = Standing(5, 4);
        // Rank 3 to 5 gives an overtake holding the old rank, the new rank and the player just
        // above.
        var pass = await Poll();
        Assert.Equal(new GuessOvertake("global", 3, 5, read!.Global.Above), pass);
        Assert.Equal("You're now #5 on this month's overall board, down from #3. Just ahead of you: Ayla.", delivery.Notice!.Body);
        // The built notice waits while the gate answers Translating or GameInFront, and turns into
        // a balloon only on Show.
        Assert.Equal(GuessDeliveryStep.Wait, delivery.Next("2025-06-02", true, NoticeGateResult.Translating).Step);
        Assert.Equal(GuessDeliveryStep.Wait, delivery.Next("2025-06-02", true, NoticeGateResult.GameInFront).Step);
        Assert.Equal(GuessDeliveryStep.ShowBalloon, delivery.Next("2025-06-02", true, NoticeGateResult.Show).Step);

        // Delivered folds the shown pass into the baselines: the step goes Idle, and polling the
        // same standing again finds no new pass.
        baselines = delivery.Delivered(baselines, "");
        Assert.Equal(GuessDeliveryStep.Idle, delivery.Next("2025-06-02", true, NoticeGateResult.Show).Step);
        Assert.Null(await Poll());
        // Every request so far carried session-1 as a bearer token.
        Assert.All(server.Got, g => Assert.Equal("Bearer session-1", g.Auth));

        // A 401 reply makes the poll outcome Refused.
        server.Status = 401;
        Assert.Equal(GuessPollOutcome.Refused, await poller.PollOnceAsync(CancellationToken.None));
    }
}
