namespace GI_Subtitles.Services.Hints;

/// <summary>Where the hint card sits against the game window; Left unless Top was chosen.</summary>
public enum HintPlace
{
    Left,
    Top
}
