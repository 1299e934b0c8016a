namespace GI_Subtitles.Services.Update;

/// <summary>The outcome of an update check.</summary>
public enum UpdateStatus
{
}
