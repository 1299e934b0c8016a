namespace GI_Subtitles.Views.Shell;

/// <summary>The answers a region note offers: keep the widened or exact area, use the game's frame, or keep mine.</summary>
public enum RegionNoteAction
{
    KeepWidened,
    KeepExact,
    UseGameFrame,
    KeepMine
}
