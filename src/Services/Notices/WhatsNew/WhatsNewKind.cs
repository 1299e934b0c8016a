namespace GI_Subtitles.Services.Notices.WhatsNew;

/// <summary>What an entry asks of the person who reads it.</summary>
/// <remarks>
/// The values go no further than here and the JSON file: nothing stores an
/// entry by its number.
/// </remarks>
public enum WhatsNewKind
{
    /// <summary>Asks a question - turns a <c>WhatsNewFeatures</c> feature on, or not.</summary>
    Ask = 1,

    /// <summary>Says something without asking anything.</summary>
    Info,
}
