namespace GI_Subtitles.Views.Shell;

/// <summary>What the session check found; the order is the priority (a later kind replaces an earlier one)
/// and each value is its bit in a dismissed set.</summary>
public enum SessionCheckKind
{
    None,
    NoDialogue,
    NoMatch,
    FullScreen
}
