/*
 * Tests the redeem-codes poller through the program's API client against a local server, and the
 * card model built from what it read. A fixed Now puts every countdown and expiry at a known
 * offset. The poller fetches a list and keeps the last snapshot for each game. The card model
 * turns that snapshot, its read time and a later instant into rows, a count of codes not shown, or
 * a reason to hide. A failed poll returns its cause and the wait before the next try.
 */
using System.Globalization;
using GI_Subtitles.Services.Codes;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Network;

namespace Kaption.Tests;

/// <summary>The codes poller reading through the program's client, and the card built from what it read.</summary>
[Collection("config")]
public class CodesTests
{
    /// <summary>
    /// Every time in the list and every check is measured from this fixed instant.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2030, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private static readonly TimeSpan Interval = CodesSchedule.Default.Interval;

    /// <summary>
    /// The first code expires 30 min 30 s after Now. The other four have only first-seen times,
    /// each a day after the one before.
    /// </summary>
    private const string List = """
        {"game":"genshin","checkedAt":"2030-03-10T11:50:00Z","active":[
          {"code":"ENDSOON1","rewards":[{"name":"Primogem","count":60}],"firstSeen":"2030-01-01T00:00:00Z","expiresAt":"2030-03-10T12:30:30Z"},
          {"code":"OLDCODE1","firstSeen":"2030-01-02T00:00:00Z"},{"code":"OLDCODE2","firstSeen":"2030-01-03T00:00:00Z"},
          {"code":"OLDCODE3","firstSeen":"2030-01-04T00:00:00Z"},{"code":"OLDCODE4","firstSeen":"2030-01-05T00:00:00Z"}]}
        """;

    /// <summary>
    /// A poller that uses the client's codes call, always for the same game, at the fixed Now.
    /// </summary>
    private static CodesPoller Poller() => new(new BelvarexApiClient().GetRedeemCodesAsync, () => "genshin", now: () => Now);

    /// <summary>
    /// Serves the body once, expects a plain read with the normal interval and a single request to
    /// the codes path, and returns the kept snapshot.
    /// </summary>
    private static async Task<CodesSnapshot> Read(string body)
    {
        using var server = new Loopback { Body = body };
        var poller = Poller();
        Assert.Equal((CodesFetchOutcome.Read, Interval), await poller.PollOnceAsync(default));
        Assert.Equal("/api/codes?game=genshin", server.Got.Single().Path);
        return poller.Last("genshin")!;
    }

    /// <summary>
    /// The UTC zone and invariant culture keep the labels and times in the asserts fixed.
    /// </summary>
    private static CodesCardView Build(CodesSnapshot read, TimeSpan after, string game = "genshin") =>
        CodesCardModel.Build(GameRegistry.Current.FindByWireId(game), read.List, read.ReadAt, Now + after,
            CodesSchedule.Default.StaleAfter, "en-US", CultureInfo.InvariantCulture, zone: TimeZoneInfo.Utc);

    [Fact]
    public async Task A_read_list_shows_three_codes_and_more_and_an_expired_code_leaves_when_it_expires()
    {
        var read = await Read(List);

        var card = Build(read, TimeSpan.Zero);
        // The soon-expiring code comes first, and the rest follow newest first by first-seen. That
        // makes three rows, with two codes left over.
        Assert.Equal(new[] { "ENDSOON1", "OLDCODE4", "OLDCODE3" }, card.Rows.Select(r => r.Code));
        Assert.Equal(2, card.MoreCount);
        // 30 min 30 s left shows as 31 min.
        Assert.Equal(new CodesCardRow("ENDSOON1", "Primogem ×60", "https://genshin.hoyoverse.com/en/gift?code=ENDSOON1",
            "On the list since 1 January · valid until 10 March, 12:30", false, "Ends in 31 min"), card.Rows[0]);
        // The countdown reads 31 min until 30 s from now, when it turns to 30 min.
        Assert.Equal(Now.AddSeconds(30),
            CodesCardModel.NextChangeAt(GameRegistry.Current.FindByWireId("genshin"), read.List, read.ReadAt, Now, CodesSchedule.Default.StaleAfter));

        // Once the first code has expired it drops out, and the next-newest code takes the third
        // row, leaving one over.
        var expired = Build(read, new TimeSpan(0, 30, 30));
        Assert.Equal(new[] { "OLDCODE4", "OLDCODE3", "OLDCODE2" }, expired.Rows.Select(r => r.Code));
        Assert.Equal(1, expired.MoreCount);
    }

    [Fact]
    public async Task Another_games_stale_never_checked_or_empty_lists_hide_the_card_for_their_reason()
    {
        var read = await Read(List);
        // A snapshot for another game counts as not read for this one.
        Assert.Equal(CodesCardHidden.NotRead, Build(read, TimeSpan.Zero, "zzz").HiddenBecause);
        // At exactly StaleAfter the card still shows; one second later it is stale.
        Assert.Equal(CodesCardHidden.None, Build(read, CodesSchedule.Default.StaleAfter).HiddenBecause);
        Assert.Equal(CodesCardHidden.Stale, Build(read, CodesSchedule.Default.StaleAfter + TimeSpan.FromSeconds(1)).HiddenBecause);

        Assert.Equal(CodesCardHidden.NeverChecked,
            Build(await Read("""{"game":"genshin","checkedAt":null,"active":[]}"""), TimeSpan.Zero).HiddenBecause);
        Assert.Equal(CodesCardHidden.NoActive, Build(await Read("""
            {"game":"genshin","checkedAt":"2030-03-10T11:50:00Z","active":[{"code":"GONE1234","expiresAt":"2030-03-10T11:00:00Z"}]}
            """), TimeSpan.Zero).HiddenBecause);
    }

    [Fact]
    public async Task A_failed_read_is_sorted_by_its_cause_and_retried_on_the_schedule()
    {
        using var server = new Loopback { Status = 503 };
        var poller = Poller();
        // The first server failure waits 5 min and the second 15 min, and BackoffUntil is measured
        // from the fixed Now.
        Assert.Equal((CodesFetchOutcome.ServerFailed, TimeSpan.FromMinutes(5)), await poller.PollOnceAsync(default));
        Assert.Equal((CodesFetchOutcome.ServerFailed, TimeSpan.FromMinutes(15)), await poller.PollOnceAsync(default));
        Assert.Equal(Now.AddMinutes(15), poller.BackoffUntil);

        // The server's wait lengthens the third step (30 min) to its hour.
        (server.Status, server.RetryAfter) = (429, "3600");
        Assert.Equal((CodesFetchOutcome.RateLimited, TimeSpan.FromHours(1)), await poller.PollOnceAsync(default));

        (server.Status, server.RetryAfter, server.Body) = (200, null, "{\"game\":");
        // A body that cannot be parsed is a BadResponse with a 30 min wait, and there is no
        // snapshot, since this poller never completed a read.
        Assert.Equal((CodesFetchOutcome.BadResponse, TimeSpan.FromMinutes(30)), await poller.PollOnceAsync(default));
        Assert.Null(poller.Last("genshin"));
    }
}
