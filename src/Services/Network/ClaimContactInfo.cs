namespace GI_Subtitles.Services.Network;

/// <summary>
/// Where a referral payout goes, as sent with a claim: an email, or a HoYoLAB UID with its region.
/// </summary>
public sealed class ClaimContactInfo
{
    public string? Email { get; init; }
    public string? Uid { get; init; }
    public string? Region { get; init; }
}
