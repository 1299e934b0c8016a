using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GI_Subtitles.Services.Assist;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Today;

/// <summary>What one pass asks for, fixed when that drawing starts: the game, the server, the
/// account, the day and the instant.</summary>
public sealed record TodayCardRequest(GameManifest Game, string ServerId, string Uid, string DayKey, DateTimeOffset Now)
{
    /// <summary>The account and server in effect for this game right now, with the day and the
    /// instant they meant, captured together. A game without a farm card gets no account
    /// (<see cref="UidFor"/>).</summary>
    public static TodayCardRequest Capture(GameManifest game, DateTimeOffset now)
    {
        // The server is read once so the same value fills the request and decides its day key;
        // reading it twice could pair one server with another server's day.
        var server = TodayCardSettings.ServerId;
        // For a game without a farm card the uid is null, so a later change to the saved uid never
        // makes such a request stale.
        return new TodayCardRequest(game, server, UidFor(game, FarmCardSettings.Uid),
                                    TodayCardSettings.DayKey(game, now, server),
                                    now);
    }

    /// <summary>The uid a game's roster is asked under: none at all for a game that has no farm
    /// card, the saved one otherwise.</summary>
    public static string UidFor(GameManifest game, string savedUid) =>
        game is null || !FarmCardSettings.IsGame(game.GameId) ? null : savedUid;

    /// <summary>Whether what this pass asked for is still what the player has chosen: the same
    /// game, the same server, the same account, and the same day.</summary>
    public bool StillCurrent(GameManifest selectedGame, string selectedServer, string savedUid, DateTimeOffset now) =>
        string.Equals(selectedGame?.Id, Game?.Id, StringComparison.Ordinal)
        && string.Equals(Resolved(selectedServer), Resolved(ServerId), StringComparison.OrdinalIgnoreCase)
        && string.Equals(UidFor(Game, savedUid), Uid, StringComparison.Ordinal)
        && string.Equals(TodayCardSettings.DayKey(Game, now, selectedServer), DayKey, StringComparison.Ordinal);

    // Two spellings of one server compare by the id the game's resets resolve them to.
    private string Resolved(string serverId) => Game?.Resets?.Server(serverId)?.Id ?? "";
}

/// <summary>What a pass reads from the rest of the world, gathered together so each source can be
/// replaced from outside; only <see cref="Live"/> is what happens to a player.</summary>
public sealed record TodayCardSources(
    Func<ServerDay, Task<TodaySchedule>> Schedule,
    Func<string, ServerDay, FarmServer, Task<ShowcaseRead>> Showcase,
    Func<Task<GI_Subtitles.Services.Characters.CharacterCatalog>> Catalog,
    Func<DateTime, Task<TodayWeek>> Week,
    Func<string, IReadOnlyList<AssistStoredReading>> Seen)
{
    /// <summary>What happens to a player: the web's answers and what was read on this PC.</summary>
    public static TodayCardSources Live { get; } = new(
        FarmTodayData.ScheduleAsync, FarmTodayData.ShowcaseAsync,
        () => GI_Subtitles.Services.Characters.CharacterCatalogService.GetAsync(FarmCardSettings.GameId),
        TodayWeekData.GetAsync,
        game => GI_Subtitles.Services.Assist.AssistStore.Default.Readings(game));
}
