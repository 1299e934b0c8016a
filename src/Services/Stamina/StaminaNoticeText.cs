/*
 * A record holding a notice's title and body text.
 */
namespace GI_Subtitles.Services.Stamina;

public sealed record StaminaNoticeText(string Title, string Body);
