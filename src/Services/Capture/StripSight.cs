namespace GI_Subtitles.Services.Capture;

/// <summary>What a look at the strip saw, as <see cref="StripLook"/> carries it with its frame.</summary>
public enum StripSight
{
}
