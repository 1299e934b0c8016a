using System;

namespace GI_Subtitles.Services.Today;

/// When the farm card should be brought up: the game is in front, it has
/// settled, the card is enabled and it has not been shown today.
public sealed class FarmCardTrigger
{
    /// How long the game needs to be in front before the card is shown.
    public static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(8);

    /// Whether to watch the game at all.
    public static bool ShouldWatch(bool enabled, bool gameHasCard, string? lastShownDay, string todayKey)
        => enabled && gameHasCard && !string.Equals(lastShownDay, todayKey, StringComparison.Ordinal);

    /// Restarts the settle clock.
    public void Reset() => _frontSinceUtc = null;

    /// One poll tick: true exactly when the game has settled in front.
    public bool Tick(bool enabled, bool gameInFront, string? lastShownDay, string todayKey, DateTime nowUtc)
    {
        // Leaving the front restarts the clock, so the settle time must pass without interruption.
        if (!gameInFront)
        {
            _frontSinceUtc = null;
            return false;
        }
        // The clock keeps running even while the card is disabled or already shown today, so
        // enabling it later does not restart the wait.
        _frontSinceUtc ??= nowUtc;
        if (!enabled || string.Equals(lastShownDay, todayKey, StringComparison.Ordinal)) return false;
        // Example: in front since 10:00:00 UTC, the first tick at or after 10:00:08 returns true.
        return nowUtc - _frontSinceUtc.Value >= SettleTime;
    }

    private DateTime? _frontSinceUtc;
}
