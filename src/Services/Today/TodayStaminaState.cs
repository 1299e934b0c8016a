namespace GI_Subtitles.Services.Today;

/// <summary>Where a stamina pool stands, which decides how its fill time is worded.</summary>
public enum TodayStaminaState
{
    /// <summary>Below the cap and regenerating.</summary>
    Filling,

    /// <summary>At the cap, seen there recently enough to say when it filled.</summary>
    Full,

    /// <summary>At the cap, last seen longer ago than a whole refill.</summary>
    FullLongAgo,
}
