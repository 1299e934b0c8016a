using System.Drawing;

namespace GI_Subtitles.Services.Answers;

/// <summary>One cell's gathered read — the text and where it sits inside the cell.</summary>
public readonly record struct AnswerReadBox(string Text, Rectangle Bounds);

/// One horizontal run of lit cell pixels — a candidate line of text.
public readonly record struct AnswerInkBand(int Top, int Bottom);
