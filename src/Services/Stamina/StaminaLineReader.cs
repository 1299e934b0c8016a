using OpenCvSharp;

namespace GI_Subtitles.Services.Stamina;

/// <summary>
/// Reads the text of one cut line for <see cref="StaminaScreenReader.Read"/>; false when the reader
/// was busy and nothing was read.
/// </summary>
public delegate bool StaminaLineReader(Mat line, out string text, out float score);
