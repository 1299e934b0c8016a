namespace GI_Subtitles.Views.Shell;

/// <summary>The start card's button; None when the card offers no action.</summary>
public enum StartCardAction
{
    None,
    Start,
    Stop,
    StartAnyway,
    Retry,
    RetryReader,
    RestartApp,
    OpenPacks,
    OpenAccount,
    OpenBorderlessGuide,
    OpenLanguageGuide,
    CheckArea,
    ResolveGate
}
