/// The pieces of the app a day notice is built from, captured once on the UI thread and read
/// off it. The build runs on a worker and must not be handed the live game list, the settings
/// store or the clock — each of those changes under the user's hand.
/// Captured, it is a fixed picture of the day, and the delivery checks that the picture still
/// holds before putting it on screen or committing it.
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Today;

namespace GI_Subtitles.Services.Notices;

public sealed record DayNoticeRequest(IReadOnlyList<TodayCardRequest> Games,
                                      IReadOnlyCollection<string> CardsShown,
                                      GameManifest? Selected,
                                      string ServerId, string Uid, string DayKey,
                                      DayOfWeek Weekday, DateTimeOffset DayEnds,
                                      string Lang, DateTimeOffset Now)
{
    /// Everything a notice might show, captured on the UI thread.
    public static DayNoticeRequest Capture(
        IReadOnlyList<GameManifest> listed,
        GameManifest? selected,
        string serverId,
        string uid,
        Func<string, DateTimeOffset?> lastPlayed,
        Func<GameManifest, string?> cardShownDay,
        string lang,
        DateTimeOffset now)
    {
        // Each game's day key comes from its own resets and the captured server, so one game's day
        // can turn over while another's has not.
        var games = DayNoticeContent.Games(listed, selected?.Id, lastPlayed, now)
            .Select(g => new TodayCardRequest(g, serverId,
                                              TodayCardRequest.UidFor(g, uid),
                                              TodayCardSettings.DayKey(g, now, serverId), now))
            .ToList();

        // Recorded so the check before delivery can tell whether any card was shown or cleared in
        // between; a game counts as shown only when its stored day equals this request's day key.
        var shown = games.Where(r => CardShown(r, cardShownDay))
                         .Select(r => r.Game.Id)
                         .ToHashSet(StringComparer.Ordinal);

        var reset = selected?.Resets?.Server(serverId);
        var local = now.ToLocalTime();
        // With no reset schedule for the server, the weekday and day end fall back to the local
        // clock.
        var day = reset is null ? (ServerDay?)null : ServerDay.At(now, selected!.Resets!, reset);

        return new(games,
                   shown,
                   selected,
                   serverId, uid,
                   TodayCardSettings.DayKey(selected, now, serverId),
                   day?.Weekday ?? local.DayOfWeek,
                   day?.Reset ?? DayNoticeContent.LocalDayEnds(now),
                   lang, now);
    }

    /// True while the world still looks the way it did when this was captured: the player has
    /// not switched game or server, is still signed in as the same account, a new server day
    /// has not begun, and no game's card has been shown or cleared since it was taken.
    public bool StillCurrent(GameManifest? selectedGame,
                             string? selectedServer,
                             string? savedUid,
                             Func<GameManifest, string?> cardShownDay,
                             DateTimeOffset now)
        => string.Equals(selectedGame?.Id, Selected?.Id, StringComparison.Ordinal)
        && string.Equals(savedUid, Uid, StringComparison.Ordinal)
        && string.Equals(TodayCardSettings.DayKey(Selected, now, selectedServer), DayKey, StringComparison.Ordinal)
        && Games.All(r => r.StillCurrent(r.Game, selectedServer, savedUid, now)
                          && CardShown(r, cardShownDay) == CardsShown.Contains(r.Game.Id));

    /// <summary>
    /// A null lookup, or no stored day, reads as not shown today.
    /// </summary>
    private static bool CardShown(TodayCardRequest game, Func<GameManifest, string?> cardShownDay)
        => string.Equals(cardShownDay?.Invoke(game.Game), game.DayKey, StringComparison.Ordinal);
}
