using System.Globalization;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Stamina;

/// <summary>
/// What the Assist card shows, as text: from what has been read and what the player decided, never
/// from the game itself.
///
/// It reads nothing from anywhere and touches no screen, so the whole table of what the player sees
/// can be exercised without running the engine that produced the reading.
///
/// Every sentence carries the game's own name for what is being counted.
/// </summary>
public static class StaminaCardModel
{
    /// <summary>How often the card redraws even when nothing new was read in between.</summary>
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(30);

    /// <summary>Whether a game's screen can be read at all, for the card's behaviour to apply - independent of whether the player has turned the reading on.</summary>
    public static bool Supports(GameManifest? game)
        => game?.Stamina is not null && game.Desktop?.StaminaScreen is { } screen && !string.IsNullOrWhiteSpace(screen.Icon);

    /// <summary>
    /// What the card should show. <paramref name="reading"/> is null when nothing has been read yet,
    /// and the card then waits for the number.
    /// </summary>
    public static StaminaCardView Build(
        GameManifest? game,
        bool enabled,
        bool noticeOn,
        TimeSpan noticeLead,
        StaminaReading? reading,
        DateTimeOffset? seenAt,
        DateTimeOffset now,
        string uiLanguage,
        Func<string, string, string> l,
        CultureInfo? culture)
    {
        // An unsupported game gets the hidden card, whatever the setting or reading.
        if (!Supports(game))
            return StaminaCardView.None;
        // Null culture falls back to the UI culture for sentences; the count itself is always
        // invariant.
        culture ??= CultureInfo.CurrentUICulture;

        // Supports has already proved both the game and its stamina are present.
        var stamina = game!.Stamina!;
        var toggle = string.Format(culture, l("Stamina_Toggle", "Read {0} from the game screen"), stamina.Name);
        var noticeHint = string.Format(culture, l("Stamina_Notice_Hint", "One notice, {0} before it fills, never over the game."), StaminaText.Duration(noticeLead, l));
        var timerUrl = StaminaLinks.TimerUrl(game, uiLanguage);

        if (!enabled)
            return new StaminaCardView(
                StaminaCardState.Off, stamina.Name, null,
                string.Format(culture, l("Stamina_Off", "Kaption can read your {0} from the game screen while subtitles are running, and keep a timer for you. It reads that one number and keeps it on this PC."), stamina.Name),
                null, null, toggle, noticeOn, noticeHint);

        // Where the number shows is the game's own sentence, with a general one to fall back on.
        if (reading is null)
        {
            // A game-specific sentence key is tried first, then the general one, then the built-in
            // English.
            var where = l("Stamina_Where_" + game.GameId, l("Stamina_Where_Other", "It shows beside the stamina icon in the game."));
            return new StaminaCardView(
                StaminaCardState.Waiting, stamina.Name, null,
                string.Format(culture, l("Stamina_Waiting", "Waiting for the number. {0} Kaption reads it while subtitles are running."), where),
                null, timerUrl, toggle, noticeOn, noticeHint);
        }

        // The count is projected to now from the reading, not shown as it was taken.
        var value = StaminaClock.ValueAt(stamina, reading, now);
        var full = StaminaClock.FullAt(stamina, reading);

        // Invariant so the count reads "120/160" in every culture, with no group separators.
        var count = string.Create(CultureInfo.InvariantCulture, $"{value}/{stamina.Max}");
        // At or above the maximum the card says when it filled, using the same full time.
        var fullLine = value >= stamina.Max
            ? string.Format(culture, l("Stamina_FullSince", "Full. It filled {0}."), StaminaText.Moment(full, now, l, culture))
            : string.Format(culture, l("Stamina_FullAt", "Full {0}, in {1}."), StaminaText.Moment(full, now, l, culture), StaminaText.Duration(full - now, l));

        // A later sighting of the same number counts as fresher than the reading itself; an
        // earlier or missing one does not.
        var taken = seenAt is { } seen && seen > reading.At ? seen : reading.At;
        // Under a minute reads as "just now"; 90 seconds reads as "Read from the game 1 minute
        // ago" or as the duration text puts it.
        var fresh = now - taken < TimeSpan.FromMinutes(1)
            ? l("Stamina_Read_Now", "Read from the game just now.")
            : string.Format(culture, l("Stamina_Read_Ago", "Read from the game {0} ago."), StaminaText.Duration(now - taken, l));

        // The timer link here carries the reading and sighting, unlike the plain link shown while
        // waiting.
        return new StaminaCardView(StaminaCardState.Tracking, stamina.Name, count, fullLine, fresh, StaminaLinks.TimerUrl(game, uiLanguage, reading, seenAt), toggle, noticeOn, noticeHint);
    }
}

/// <summary>The last number on a game's screen, and when it was taken there.</summary>
public sealed record StaminaReading(
    int Value,
    DateTimeOffset At,
    double NextInSeconds);
