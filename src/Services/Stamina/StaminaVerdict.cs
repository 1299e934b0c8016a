namespace GI_Subtitles.Services.Stamina;

/// <summary>What <see cref="StaminaTracker.Offer"/> made of one recognised value.</summary>
public enum StaminaVerdict
{
    /// <summary>The value the clock expected.</summary>
    AsExpected,
    /// <summary>A different value, not yet seen enough times.</summary>
    Waiting,
    /// <summary>A different value, confirmed and taken as the new reading.</summary>
    Accepted,
}
