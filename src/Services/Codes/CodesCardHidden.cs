namespace GI_Subtitles.Services.Codes;

/// <summary>Why the codes card is not shown; <see cref="None"/> (the default) when it is.</summary>
public enum CodesCardHidden
{
    /// <summary>Shown.</summary>
    None,

    /// <summary>The game has no codes page.</summary>
    NoCodesPage,

    /// <summary>No list was read for this game.</summary>
    NotRead,

    /// <summary>The list was never checked.</summary>
    NeverChecked,

    /// <summary>The list is older than it may be shown.</summary>
    Stale,

    /// <summary>No code is active.</summary>
    NoActive,
}
