namespace GI_Subtitles.Services.Cards
{
    /// <summary>Where the UID a build card was built for came from.</summary>
    public enum UidSource
    {
        /// <summary>No UID: the link is built without one.</summary>
        None,
        /// <summary>The UID remembered for the game.</summary>
        Stored,
        /// <summary>Read off the game screen just now.</summary>
        Screen,
    }
}
