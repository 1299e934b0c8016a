namespace GI_Subtitles.Services.Notices.WhatsNew;

/// <summary>What a reader turned in for an entry asking one.</summary>
public enum WhatsNewAnswer
{
    /// <summary>Turn the feature on.</summary>
    On = 1,

    /// <summary>No, but ask again.</summary>
    Later,

    /// <summary>No, and remember it.</summary>
    Never,
}
