namespace GI_Subtitles.Themes;

/// <summary>The theme actually applied, resolved from the preference and the Windows flags.</summary>
public enum AppTheme
{
    Dark,
    Light,
    HighContrast,
}
