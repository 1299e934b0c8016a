namespace GI_Subtitles.Services.Stamina;

/// <summary>How an accepted reading differs from what the clock expected, as <see cref="StaminaTracker.LastChange"/>.</summary>
public enum StaminaChange
{
    /// <summary>The first reading, with nothing to compare it with.</summary>
    Discovered,
    Changed,
    Spent,
    Refilled,
}
