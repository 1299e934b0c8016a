namespace GI_Subtitles.Services.Translation;

/// <summary>Where a <see cref="SubtitleResolution"/> came from, so its reader can tell dialogue from the rest.</summary>
public enum ResolutionSource
{
    /// <summary>The matcher.</summary>
    Matcher,

    /// <summary>The matcher, with the header read apart from the line.</summary>
    MatcherHeaderSeparated,

    /// <summary>A pack line that is not dialogue.</summary>
    NotDialogue,
}
