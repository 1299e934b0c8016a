namespace GI_Subtitles.Views.Shell;

/// <summary>The Wuthering Waves spotlight row's button: choose the game, or play it when already chosen.</summary>
public enum SpotlightWuWaAction
{
    None,
    Choose,
    Play
}
