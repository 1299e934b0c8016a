namespace GI_Subtitles.Services.Hints;

/// <summary>Which kind of hint is up on screen; None when nothing is.</summary>
public enum HintShowing
{
    None,
    Tip,
    Echo,
    WelcomeSheet,
    AskedSheet,
    PinnedSheet
}
