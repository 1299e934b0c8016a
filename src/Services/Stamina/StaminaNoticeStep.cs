namespace GI_Subtitles.Services.Stamina;

/// <summary>What <see cref="StaminaNotice.Next"/> asks the caller to do.</summary>
public enum StaminaNoticeStep
{
    /// <summary>Nothing to wait for: drop any pending wake.</summary>
    Idle,
    /// <summary>Sleep until the decision's time.</summary>
    Sleep,
    /// <summary>Raise the notice now.</summary>
    Fire,
    /// <summary>Due, but put off until the user holds still.</summary>
    Later,
}
