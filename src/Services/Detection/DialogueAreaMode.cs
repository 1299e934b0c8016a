namespace GI_Subtitles.Services.Detection;

/// <summary>
/// How the saved dialogue area came to be, as <see cref="DialogueAreaStore.ModeKey"/> stores it (see <see cref="DialogueArea.ModeOf"/>).
/// </summary>
public enum DialogueAreaMode
{
    /// <summary>Placed by Kaption, and followed as the game's band moves.</summary>
    Auto,
    /// <summary>Drawn or typed by the player; may still be widened to hold the text.</summary>
    Hand,
    /// <summary>The player's area, kept exactly as it is.</summary>
    Exact,
}
