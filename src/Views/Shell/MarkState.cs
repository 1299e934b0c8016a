namespace GI_Subtitles.Views.Shell;

/// <summary>What a status mark shows.</summary>
public enum MarkState
{
    Pending
}
