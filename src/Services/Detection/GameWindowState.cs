namespace GI_Subtitles.Services.Detection;

/// <summary>How the game's window was found, for <see cref="DialogueAreaWatch.Observe"/>.</summary>
public enum GameWindowState
{
    Found,
    Minimised,
}
