namespace GI_Subtitles.Services.Stamina;

/// <summary>Which of its faces the Assist card shows, as <see cref="StaminaCardModel.Build"/> decides.</summary>
public enum StaminaCardState
{
    /// <summary>The game's screen cannot be read: no card.</summary>
    Hidden,
    /// <summary>Reading is turned off.</summary>
    Off,
    /// <summary>On, with nothing read yet.</summary>
    Waiting,
    /// <summary>On, keeping the time of a reading.</summary>
    Tracking,
}
