namespace GI_Subtitles.Views.Shell;

/// <summary>The newest dictionary version for one game and language, as the API lists it.</summary>
public sealed class LatestPack
{
    public string? Game { get; init; }
    public string? Language { get; init; }
    public string? PackVersion { get; init; }
    public string? GameVersion { get; init; }
}
