namespace GI_Subtitles.Services.Detection;

/// <summary>What <see cref="DialogueAreaWatch.Observe"/> makes of one read of the game's client.</summary>
public enum WatchStep
{
    Wait,
    /// <summary>The client held still: decide the area against it.</summary>
    Ready,
    /// <summary>Nothing was decided within the bound; said once.</summary>
    GiveUp,
}
