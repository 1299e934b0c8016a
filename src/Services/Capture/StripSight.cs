namespace GI_Subtitles.Services.Capture;

/// <summary>What a look at the strip saw, as <see cref="StripLook"/> carries it with its frame.</summary>
public enum StripSight
{
    /// <summary>Nothing readable under the band.</summary>
    Empty,
    /// <summary>The game's own text, with no trace of the band.</summary>
    Clear,
    /// <summary>The band itself: capture still sees the overlay.</summary>
    Band,
}
