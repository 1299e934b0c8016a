namespace GI_Subtitles.Services.Cards
{
    /// <summary>How a UID read off the screen ended, so the caller can say why there is no UID.</summary>
    public enum UidReadOutcome
    {
        Read,
        /// <summary>Every corner was looked at and none showed a UID.</summary>
        NotFound,
        /// <summary>The budget ran out, or the read was cancelled, before every corner was looked at.</summary>
        TimedOut,
        NoGameWindow,
        /// <summary>No OCR engine to read with.</summary>
        NoReader,
    }
}
