namespace GI_Subtitles.Services.Assist;

/// <summary>
/// Reads one line of text out of a picture for a reader; false when the text reader was busy and
/// nothing was read.
/// </summary>
public delegate bool AssistLineReader(OpenCvSharp.Mat line, out string text, out float score);
