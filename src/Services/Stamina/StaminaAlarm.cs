using System.Globalization;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Stamina;

/// <summary>
/// The stamina-full notice: <see cref="StaminaNotice.Next"/> over the saved reading and arming, the
/// text from <see cref="StaminaText.Notice"/>, and <see cref="Show"/> to put it on screen.
/// </summary>
public static class StaminaAlarm
{
    /// <summary>
    /// Puts the notice on screen through the notice gate (the tray balloon); true when it was shown.
    /// While unset, or when it answers false, the notice stays armed and is asked again after
    /// <see cref="StaminaSettings.GateRetry"/>.
    /// </summary>
    public static Func<StaminaNoticeText, bool>? Show { get; set; }

    /// <summary>One pass for a game: shows the notice once when it is due; when to look again, or null for never.</summary>
    public static TimeSpan? Check(GameManifest? game, DateTimeOffset now, Func<string, string, string> l, CultureInfo culture)
    {
        if (game?.Stamina is not { } pool) return null;
        var reading = StaminaSettings.LoadReading(game.Id);
        var decision = StaminaNotice.Next(pool, reading, StaminaSettings.LoadArmed(game.Id),
            StaminaSettings.Enabled && StaminaSettings.Notice, StaminaSettings.NoticeLead, now, mayInterrupt: true);
        switch (decision.Step)
        {
            case StaminaNoticeStep.Sleep:
                return decision.At!.Value - now;
            case StaminaNoticeStep.Fire:
                if (Show?.Invoke(StaminaText.Notice(pool, reading!, now, l, culture)) != true)
                    return StaminaSettings.GateRetry;
                // Shown once: the next accepted reading arms it again.
                StaminaSettings.SaveArmed(game.Id, false);
                return null;
            default:
                return null;
        }
    }
}
