namespace GI_Subtitles.Services.Detection;

/// <summary>How an automatic placement turned out, as <see cref="PlacementResult"/> carries it.</summary>
public enum PlacementStatus
{
    Placed,
    /// <summary>No profile, or a client too small to place in.</summary>
    Unusable,
    /// <summary>The area or its text does not fit on the desktop's monitors.</summary>
    OffScreen,
}
