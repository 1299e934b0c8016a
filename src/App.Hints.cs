namespace GI_Subtitles;

/// <summary>What the in-game hints leave to the tray.</summary>
public partial class App
{
    /// <summary>Says in a balloon by the tray icon what the overlay could not say over the game.</summary>
    internal void SayInTray(string title, string text) => _tray?.ShowBalloon(title, text, null);
}
