namespace GI_Subtitles.Services.Hints;

/// <summary>Which buttons the hint strip offers: Card adds Pin, Never offers only "No hints".</summary>
public enum HintStripMode
{
    Card,
    Never
}
