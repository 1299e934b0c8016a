namespace GI_Subtitles.Services.Hints;

/// <summary>What the player just asked for or did that the hints answer; None when nothing was.</summary>
public enum HintRequest
{
    None,
    Sheet,
    HintsSwitchedOff,
    SubtitlesHidden,
    SubtitlesBack,
    TranslationStopped
}
