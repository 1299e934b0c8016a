namespace GI_Subtitles.Services.Capture;

/// <summary>
/// A strip sight together with the frame it was taken from.
/// </summary>
public readonly record struct StripLook(StripSight Sight, long Frame);
