namespace GI_Subtitles.Services.Today;

/// <summary>One read of a linked player's roster.
/// UnknownUid may override a cached roster; throttling and transport failures
/// return null and preserve it.</summary>
public sealed record ShowcaseRead(ShowcaseRoster Roster, bool UnknownUid)
{
    /// <summary>
    /// Neither a roster nor an unknown UID: the caller keeps whatever it has cached.
    /// </summary>
    public static readonly ShowcaseRead None = new(null, false);
    /// <summary>The Calculator reported no mapping for the account's UID.</summary>
    public static readonly ShowcaseRead Unknown = new(null, true);
}
