namespace GI_Subtitles.Services.Assist;

/// <summary>Why a reader refused what it saw; <see cref="None"/> for every reading that was not refused.</summary>
public enum AssistRefusal
{
    None,
    NotTheShape,
}
