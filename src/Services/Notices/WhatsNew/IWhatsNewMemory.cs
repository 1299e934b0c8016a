namespace GI_Subtitles.Services.Notices.WhatsNew;

/// <summary>
/// What "New in Kaption" remembers between launches, and the one switch every
/// reader asks - so what stays off is off once, not once per window.
/// </summary>
public interface IWhatsNewMemory
{
    /// <summary>Whether any of it is asked - on until switched off.</summary>
    bool Enabled { get; set; }

    /// <summary>The newest entry the person has already been shown, or none yet.</summary>
    Version? SeenThrough { get; set; }

    /// <summary>The release the TRAY has already said it shipped, or none yet.</summary>
    Version? TrayTold { get; set; }

    /// <summary>What was answered, and not another question - null until answered.</summary>
    WhatsNewAnswer? AnswerOf(string feature);

    /// <summary>Remember an answer - there is one per feature, the last one kept.</summary>
    void Answer(string feature, WhatsNewAnswer answer);
}
