using System;
using System.Globalization;
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Stamina;

/// <summary>Address of the energy timer page for a game.</summary>
public static class StaminaLinks
{
    /// <summary>
    /// Both an energy pool and a non-blank hub name are needed, because the hub forms the last path
    /// segment.
    /// </summary>
    public static bool HasTimerPage(GameManifest game) => game?.Stamina != null && !string.IsNullOrWhiteSpace(game.Site?.Hub);

    public static string TimerUrl(GameManifest game, string uiLanguage)
    {
        if (!HasTimerPage(game))
            return null;
        // The Polish interface gets a translated path; every other language falls back to the
        // English one.
        string seg = CharacterPageLink.IsPolish(uiLanguage) ? "pl/narzedzia/licznik-energii" : "tools/stamina-timer";
        return $"https://timers.example/{seg}/{game.Site.Hub.Trim()}/";
    }

    /// <summary>
    /// Timer page primed with the energy that was read, passed in the fragment. Instants travel as
    /// Unix seconds so no culture parses them.
    /// </summary>
    public static string TimerUrl(GameManifest game, string uiLanguage, StaminaReading reading, DateTimeOffset? seenAt = null)
    {
        string bare = TimerUrl(game, uiLanguage);
        // Without a base page nothing can be primed, and without a reading the bare page is
        // returned unchanged.
        if (bare == null || reading == null)
            return bare;
        long at = reading.At.ToUnixTimeSeconds();
        // The instant the value was read is the time that counts; the time it was seen is only
        // added when it is later than that.
        string seen = (seenAt is { } s && s.ToUnixTimeSeconds() > at)
            ? string.Create(CultureInfo.InvariantCulture, $"&s={s.ToUnixTimeSeconds()}")
            : "";
        // Invariant formatting keeps the digits culture-free. The time to the next unit is rounded
        // and kept at one second or more, so 0.4 s is sent as n=1.
        return string.Create(CultureInfo.InvariantCulture,
            $"{bare}#v={reading.Value}&t={at}&n={Math.Max(1, (long)Math.Round(reading.NextInSeconds))}{seen}");
    }
}
