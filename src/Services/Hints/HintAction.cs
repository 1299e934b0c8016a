namespace GI_Subtitles.Services.Hints;

/// <summary>What the planner tells the overlay to do this tick; the zero value keeps what is there.</summary>
public enum HintAction
{
    Keep,
    Show,
    Hide
}
