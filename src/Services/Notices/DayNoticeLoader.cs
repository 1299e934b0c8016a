/// Prepares and delivers one notice off capture snapshots: build on a worker, then drop the
/// result if the day moved while it was built.
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Today;

namespace GI_Subtitles.Services.Notices;

/// What became of one request.
public enum DayNoticeOutcome
{
    /// Shown, committed, or badged — the day is covered.
    Delivered,

    /// The day moved while it was building, or the notice did not go out; the day is not
    /// covered and the next run redoes it from the new picture.
    Stale,

    /// There was nothing worth saying, so nothing is recorded.
    Nothing
}

public static class DayNoticeLoader
{
    /// <summary>
    /// `request` is the day captured on the UI thread, `build` builds its text (anything off
    /// the UI thread), `stillCurrent` is checked before the result is shown, committed, or
    /// badged, and `deliver` is that one UI beat — it returns whether the notice actually went
    /// out, so the run does not count it as covering the day.
    /// </summary>
    public static async Task<DayNoticeOutcome> PrepareAndDeliverAsync(
        DayNoticeRequest request,
        Func<DayNoticeRequest, Task<DayNoticeText?>> build,
        Func<DayNoticeRequest, bool> stillCurrent,
        Func<DayNoticeRequest, DayNoticeText, bool> deliver)
    {
        // Build runs before the currency check, so a day that moves during a slow build is caught
        // here.
        var text = await build(request);
        // Checked before the null test too, so an empty result from a moved day reads as Stale
        // rather than Nothing and the next run retries it.
        if (!stillCurrent(request))
            return DayNoticeOutcome.Stale;
        // A delivery that does not go out is Stale, never Delivered, so the day is left uncovered.
        return text is null ? DayNoticeOutcome.Nothing
                            : deliver(request, text) ? DayNoticeOutcome.Delivered
                                                     : DayNoticeOutcome.Stale;
    }

    /// Builds one notice's text off the UI thread, reusing the Today loader for the
    /// per-game card. `sources` are the shared ones; `hasCard` says whether the selected game
    /// actually shows a card today, so the selected game gets a card piece only then.
    public static async Task<DayNoticeText?> BuildAsync(DayNoticeRequest request,
                                                        TodayCardSources sources,
                                                        Func<GameManifest, bool> hasCard,
                                                        Func<string, string, string> l)
    {
        var culture = DayNoticeContent.CultureFor(request.Lang);
        var sections = new List<DayNoticeSection>();
        foreach (var game in request.Games)
        {
            var selected = string.Equals(game.Game.Id, request.Selected?.Id, StringComparison.Ordinal);
            // A game whose card was already shown keeps its section but gets no card build, which
            // also skips its Today load.
            var card = request.CardsShown.Contains(game.Game.Id)
                ? null   // shown already today: the section stays, the spotlight goes
                : await TodayCardLoader.BuildAsync(game, request.Lang, sources);
            // The card piece needs both: the game is the selected one and hasCard says it shows a
            // card; a null hasCard means no card piece.
            sections.Add(DayNoticeContent.Section(card, game.Game, selected && (hasCard?.Invoke(game.Game) ?? false), l, culture));
        }
        return DayNoticeBuilder.Build(sections, request.Weekday, l, culture);
    }
}
