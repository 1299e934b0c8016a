namespace GI_Subtitles.Services.Translation;

/// <summary>
/// How one dictionary sync ended, so every surface can say the same thing about it through
/// <see cref="DictionarySyncNotice"/>.
/// </summary>
public enum DictionarySyncStatus
{
    /// <summary>The run went through.</summary>
    Ok,

    /// <summary>No game or language picked.</summary>
    NotConfigured,

    /// <summary>No account signed in.</summary>
    NotSignedIn,

    /// <summary>The sign-in's key is missing.</summary>
    KeyMissing,

    /// <summary>The server could not be reached.</summary>
    Offline,

    /// <summary>No pack is published for this game and language.</summary>
    NothingListed,

    /// <summary>The download did not finish.</summary>
    Failed,
}
