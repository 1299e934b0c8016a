namespace GI_Subtitles.Services.Detection;

/// <summary>Why the dialogue area is being held back from reading; None when it is in reach.
/// The value is a bit index in the hint run's record of what was said.</summary>
public enum AreaHold
{
    None,
    TooSmall,
    TurnedOff
}
