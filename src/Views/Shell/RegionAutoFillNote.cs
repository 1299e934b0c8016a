namespace GI_Subtitles.Views.Shell;

/// <summary>What the start card says about the source region's automatic default; None when nothing.</summary>
public enum RegionAutoFillNote
{
    None,
    Set,
    Adjusted,
    Changed,
    Mismatch,
    Failed
}
