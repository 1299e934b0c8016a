namespace GI_Subtitles.Services.Notices.WhatsNew;

/// <summary>
/// Holds the text of one What's New pop-up.
/// </summary>
public sealed record WhatsNewText(string Title, string Body, string Done, string Action);
