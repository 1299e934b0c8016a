namespace GI_Subtitles.Services.Translation;

/// <summary>What <see cref="PackSyncDecision"/> says to do with one published pack.</summary>
public enum PackSyncAction
{
    /// <summary>Fetch the file.</summary>
    Download,

    /// <summary>The installed pack is the published one.</summary>
    UpToDate,

    /// <summary>Keep the installed file and record it under the new version.</summary>
    Relabel,
}
