namespace GI_Subtitles.Services.Hints;

/// <summary>The answer to a player asking for a session check: already shown, later, or cannot.</summary>
public enum HintCheckAnswer
{
    Shown,
    Later,
    Cannot
}
