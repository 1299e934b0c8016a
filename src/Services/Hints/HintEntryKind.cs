namespace GI_Subtitles.Services.Hints;

/// <summary>What part a catalog entry plays: a sheet row or footer, an echo, a state tip or a teaching tip.</summary>
public enum HintEntryKind
{
    SheetRow,
    SheetFooter,
    Echo,
    StateTip,
    TeachingTip
}
