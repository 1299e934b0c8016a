namespace GI_Subtitles.Views.Shell;

/// <summary>How far the text reader (OCR) got starting; Unknown until it answers.</summary>
public enum ReaderState
{
    Unknown,
    Ready,
    Failed,
    Unavailable
}
