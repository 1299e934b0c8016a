namespace GI_Subtitles.Services.Cards
{
    /// <summary>Which bottom corner of the game surface a UID was read in; <see cref="None"/> when none was.</summary>
    public enum UidCorner
    {
        None,
        BottomRight,
        BottomLeft,
    }
}
