namespace GI_Subtitles.Views
{
    /// <summary>The badge family of a skill marker, each coloured its own way.</summary>
    public enum SkillChipKind
    {
        Burst,
        Skill,
        Normal,
        Other,
    }
}
