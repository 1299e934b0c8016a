using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Stamina;

/// One pass through the notice state, minus the timer it asks to arm. `At` is
/// when to wake — present only with `Sleep`.
public readonly record struct StaminaNoticeDecision(StaminaNoticeStep Step,
                                                     DateTimeOffset? At);

/// <summary>
/// When stamina will be due to be spent, and whether to raise the notice now.
///
/// Kept as a value: `Next` decides and the caller translates, so every case is testable
/// off the wall clock.
/// </summary>
public static class StaminaNotice
{
    /// <summary>
    /// Whether dues are worth warning of: the tank is not already full and the moment it
    /// will be is still more than the lead ahead of the reading.
    /// </summary>
    public static bool Arms(GameStaminaPool? pool, StaminaReading? reading, TimeSpan lead)
        => pool is not null && reading != null
           && reading.Value < pool.Max
           && StaminaClock.FullAt(pool, reading) - reading.At > lead;

    /// <summary>
    /// When due, less the lead the warning is meant to give. The caller sleeps until then.
    /// </summary>
    public static DateTimeOffset DueAt(GameStaminaPool pool, StaminaReading reading, TimeSpan lead)
        => StaminaClock.FullAt(pool, reading) - lead;

    /// <param name="mayInterrupt">False while a notice raised now would land over something the
    /// user is doing. The caller re-asks once it holds still.</param>
    public static StaminaNoticeDecision Next(GameStaminaPool? pool, StaminaReading? reading,
        bool armed, bool enabled, TimeSpan lead, DateTimeOffset now, bool mayInterrupt)
    {
        // Disabled, unarmed or nothing to go on: no timer is asked for, so the caller drops any
        // pending wake.
        if (!enabled || !armed || pool is null || reading is null)
            return new StaminaNoticeDecision(StaminaNoticeStep.Idle, null);

        // With a 30 minute lead and a tank full at 18:00, due is 17:30; a lead of zero wakes
        // exactly at full.
        var due = DueAt(pool, reading, lead);
        // Before due only a wake time is returned, so re-asking early is harmless and just re-arms
        // the same moment.
        if (now < due) return new StaminaNoticeDecision(StaminaNoticeStep.Sleep, due);

        // Past due, the notice is either raised now or put off; `Later` carries no time because
        // the caller re-asks once the user holds still.
        return new StaminaNoticeDecision(mayInterrupt ? StaminaNoticeStep.Fire : StaminaNoticeStep.Later, null);
    }
}
