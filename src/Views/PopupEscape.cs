namespace GI_Subtitles.Views
{
    /// <summary>What Escape did to the quick-translate card.</summary>
    public enum PopupEscape
    {
        /// <summary>The card was collapsed already: the popup should close.</summary>
        Close,

        /// <summary>The expanded card collapsed back to the translation.</summary>
        Collapse,
    }
}
