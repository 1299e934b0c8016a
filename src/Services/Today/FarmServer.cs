namespace GI_Subtitles.Services.Today;

/// <summary>The server region whose daily reset decides the farm day; its lower-cased name is the
/// server id in the reset data.</summary>
public enum FarmServer
{
    America,
    Europe,
    Asia,
}
