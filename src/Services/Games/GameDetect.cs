namespace GI_Subtitles.Services.Games;

/// <summary>How the client decides which game a captured window or screen belongs to.</summary>
public sealed class GameDetect
{
    /// <summary>
    /// Lower-cased executable names without the <c>.exe</c> suffix.
    /// </summary>
    public string[] ProcessNames { get; set; }

    /// <summary>Lower-cased window titles that name the game.</summary>
    public string[] WindowTitles { get; set; }

    /// <summary>
    /// Whether a process name alone is not enough and the window must carry a title match too.
    /// </summary>
    public bool RequireTitle { get; set; }
}
