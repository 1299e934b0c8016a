namespace GI_Subtitles.Services.Assist;

/// <summary>What one look of a reader came to, carried by <see cref="AssistReading"/>.</summary>
public enum AssistOutcome
{
    Read,
    NotShown,
    Busy,
    Refused,
}
