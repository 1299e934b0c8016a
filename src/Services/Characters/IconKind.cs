namespace GI_Subtitles.Services.Characters;

/// <summary>The icon roles a catalog document gives a base URL for.</summary>
public enum IconKind
{
    Character,
    Weapon,
    Set,
    Material,
    Splash,
    Skill,
}
