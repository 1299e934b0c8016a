namespace GI_Subtitles.Services.Detection;

/// <summary>How the saved area measures up against the game's dialogue band, as <see cref="AreaDecision"/> reports it.</summary>
public enum AreaVerdict
{
    /// <summary>Nothing saved to judge.</summary>
    None,
    NoWindow,
    Exact,
    /// <summary>The band moved from under an automatic area.</summary>
    Moved,
    Fits,
    TooBig,
    CutsText,
    /// <summary>Away from the band, but still on the game's client.</summary>
    Elsewhere,
    OutsideGame,
}
