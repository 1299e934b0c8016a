namespace GI_Subtitles.Themes;

/// <summary>The user's stored theme choice; Auto follows the Windows app theme.</summary>
public enum ThemePreference
{
    Auto,
    Light,
    Dark,
}
