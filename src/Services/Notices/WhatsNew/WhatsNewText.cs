namespace GI_Subtitles.Services.Notices.WhatsNew;

/// <summary>
/// Holds the text of one What's New pop-up: one language's wording for a <see cref="WhatsNewEntry"/>.
/// </summary>
/// <param name="Title">The heading.</param>
/// <param name="Body">The text.</param>
/// <param name="Done">Shown instead of <see cref="Body"/> once the person has pressed; null says nothing.</param>
/// <param name="Action">The button's label; null says no button.</param>
public sealed record WhatsNewText(
    string Title,
    string Body,
    string? Done,
    string? Action);
