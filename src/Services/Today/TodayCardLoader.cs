using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GI_Subtitles.Common;
using GI_Subtitles.Services.Assist;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Stamina;

namespace GI_Subtitles.Services.Today;

/// <summary>One pass's accounting: what it asked for, what was drawn, and, every time,
/// whether the asking still matched the player's choices when it was drawn.</summary>
public sealed record TodayCardAttempt<T>(TodayCardRequest Request, T Prepared, bool Current, int Builds);

/// <summary>
/// The loop a pass is: prepare, and draw only if what was asked for is still what the player
/// chose; otherwise the build begins again, from the selections as they now stand, and the old work
/// is thrown away in full, never carried forward.
/// </summary>
public static class TodayCardLoader
{
    /// <remarks>
    /// A build that is neither current nor within the allowed rebuilds is returned undrawn.
    /// </remarks>
    public static async Task<TodayCardAttempt<T>> PrepareAndShowAsync<T>(
        TodayCardRequest first,
        Func<TodayCardRequest, Task<T>> prepare,
        Func<TodayCardRequest, bool> stillCurrent,
        Func<TodayCardRequest> recapture,
        int rebuilds,
        Action<TodayCardRequest, T> show)
    {
        var request = first;
        var build = 1;
        while (true)
        {
            var prepared = await prepare(request);
            // This check runs after the awaited preparation, because the player may have changed
            // game, server, account or day while it ran.
            if (stillCurrent(request))
            {
                show(request, prepared);
                return new TodayCardAttempt<T>(request, prepared, true, build);
            }
            // The count starts at 1, so rebuilds of 0 allows a single build and rebuilds of 2
            // allows up to three; the last stale result comes back with Current false and is never
            // shown.
            if (build > rebuilds)
                return new TodayCardAttempt<T>(request, prepared, false, build);
            // Each rebuild starts from the selections as they stand now, and the stale prepared
            // value is dropped.
            request = recapture();
            build++;
        }
    }

    /// <summary>Prepares one request's card from the given sources, read precisely as the
    /// request asked them.</summary>
    public static async Task<TodayCardModel> BuildAsync(TodayCardRequest request, string lang, TodayCardSources sources)
    {
        // A missing request or game yields no card rather than an exception.
        if (request?.Game is not { } game)
            return null;
        var now = request.Now;
        FarmCardModel farm = null;
        if (FarmCardSettings.IsGame(game.GameId))
        {
            // The region and day come from the request, not the current settings, so every source
            // is read for the moment the pass asked about.
            var region = ServerDay.Parse(request.ServerId);
            var day = ServerDay.At(now, region);
            var schedule = await sources.Schedule(day);
            if (schedule is { })
            {
                // A null uid means no account is asked for, and it reaches the builder as the
                // false flag.
                var uid = request.Uid;
                var read = await sources.Showcase(uid, day, region);
                var catalog = await sources.Catalog();
                farm = FarmCardBuilder.Build(schedule, day, now, uid is not null, read.Roster,
                                             catalog, lang, read.UnknownUid);
            }
            else
                Logger.Log.Info("Today card: no domain schedule yet, so no books and characters.");
        }
        // The weekly feed is fetched for every game, whether or not it has a farm card or a
        // schedule.
        var feed = await sources.Week(now.UtcDateTime);
        IReadOnlyList<AssistStoredReading> seen = Array.Empty<AssistStoredReading>();
        // A failing or null store falls back to the empty list, so the card is still built without
        // local readings.
        try { seen = sources.Seen(game.GameId) ?? seen; }
        catch (Exception ex) { Logger.Log.Warn($"Today card: what was read on this PC is not available: {ex.Message}"); }
        // Stamina values come from the live settings for this game id, not from anything the
        // request captured.
        return TodayCardBuilder.Build(new TodayInputs(game, now, request.ServerId, StaminaSettings.Enabled,
            StaminaSettings.LoadReading(game.Id), StaminaSettings.LoadSeen(game.Id),
            feed?.For(lang), seen, farm, lang));
    }
}
