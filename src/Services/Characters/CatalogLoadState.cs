namespace GI_Subtitles.Services.Characters;

/// <summary>How a game's catalog load ended, so an empty catalog can be told from a missing or
/// broken file.</summary>
public enum CatalogLoadState
{
    /// <summary>No load has finished yet.</summary>
    NotLoaded,

    /// <summary>The file does not exist.</summary>
    Missing,

    /// <summary>The file failed to read or holds nothing.</summary>
    Unreadable,

    /// <summary>The file loaded with characters.</summary>
    Loaded,
}
