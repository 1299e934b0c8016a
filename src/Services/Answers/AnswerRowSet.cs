using System.Drawing;

namespace GI_Subtitles.Services.Answers;

/// One resolved row: its card cell in screen coordinates and the text found in it; a null text
/// means the cell was not read.
public readonly record struct AnswerRow(Rectangle Bounds, string Text)
{
    /// <summary>
    /// An empty string counts as read. Only null marks a cell that was skipped.
    /// </summary>
    public bool IsUnread => Text == null;
}

/// <summary>
/// The rows of one dialogue's answer cards, resolved, and whether the list was obtained as a
/// numbered one.
/// </summary>
public sealed record AnswerRowSet(IReadOnlyList<AnswerRow> Rows, bool Numbered)
{
    /// <summary>
    /// A shared, unnumbered and empty set, usable wherever no rows were resolved.
    /// </summary>
    public static readonly AnswerRowSet Empty = new(Array.Empty<AnswerRow>(), false);
}
