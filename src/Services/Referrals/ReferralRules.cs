using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GI_Subtitles.Services.Network;

namespace GI_Subtitles.Services.Referrals;

/// <summary>
/// The referral claim's rules: field validation, contact construction, and the mapping
/// from server rejections (status plus machine code) to localized message keys.
/// </summary>
public static partial class ReferralRules
{
    // Wire values for the payout methods.
    public const string Paypal = "paypal";
    /// <summary>
    /// These strings are sent to the server, so changing them changes what the server receives.
    /// </summary>
    public const string AmazonGiftCard = "amazon_gc";
    public const string HoyolabUid = "hoyolab_uid";

    /// <summary>
    /// Region checks are exact and case-sensitive; "NA" is rejected.
    /// </summary>
    private static readonly string[] RegionTags = ["na", "eu", "asia", "tw_hk_mo"];

    /// <summary>The region choices, as wire tags: na, eu, asia, tw_hk_mo.</summary>
    public static IReadOnlyList<string> Regions => RegionTags;

    private const string RateLimitedKey = "Referrals_Error_RateLimited";

    /// <summary>
    /// \z anchors at the true end, so a trailing newline does not match the way $ would let it.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}\z", RegexOptions.CultureInvariant)]
    private static partial Regex EmailPattern();

    // 8 to 12 ASCII letters or digits.
    [GeneratedRegex(@"^[A-Za-z0-9]{8,12}\z", RegexOptions.CultureInvariant)]
    private static partial Regex UidPattern();

    /// <summary>A non-empty address of at most MaxEmailLength characters matching the
    /// email pattern.</summary>
    public static bool IsValidEmail(string? email)
    {
        // The length cap runs before the regex, so very long input is never matched.
        if (string.IsNullOrEmpty(email) || email.Length > MaxEmailLength)
        {
            return false;
        }
        return EmailPattern().IsMatch(email);
    }

    public static bool IsValidUid(string? uid)
    {
        if (string.IsNullOrEmpty(uid))
        {
            return false;
        }
        return UidPattern().IsMatch(uid);
    }

    public static bool IsValidRegion(string? region)
    {
        return region is not null && Array.IndexOf(RegionTags, region) >= 0;
    }

    public static ClaimContactInfo ContactForEmail(string email)
    {
        // Email is trimmed here but not in IsValidEmail; validating the untrimmed input rejects
        // padded addresses.
        return new ClaimContactInfo { Email = email?.Trim() };
    }

    public static ClaimContactInfo ContactForHoyolab(string uid, string region)
    {
        // The region is passed as given, untrimmed, while the UID is trimmed.
        return new ClaimContactInfo { Uid = uid?.Trim(), Region = region };
    }

    /// <summary>
    /// Map a rejected claim to its message key. A known machine code leads; without one
    /// the HTTP status decides (404, 409, 429), anything else is a generic rejection.
    /// </summary>
    public static string ClaimErrorKey(int status, string? code) => code switch
    {
        "invalid_hoyolab_uid" => "Referrals_Claim_Error_InvalidUid",
        "invalid_hoyolab_region" => "Referrals_Claim_Error_InvalidRegion",
        "invalid_email" => "Referrals_Claim_Error_InvalidEmail",
        "not_claimable" => "Referrals_Claim_Error_AlreadyClaimed",
        "not_found" => "Referrals_Claim_Error_NotFound",
        "rate_limited" => RateLimitedKey,
        _ => status switch
        {
            404 => "Referrals_Claim_Error_NotFound",
            409 => "Referrals_Claim_Error_AlreadyClaimed",
            429 => RateLimitedKey,
            _ => "Referrals_Claim_Error_Rejected",
        },
    };

    /// <summary>
    /// Map a rejected attribution to its message key. Known codes map to their own keys;
    /// otherwise a 429 is rate-limited and anything else a generic rejection.
    /// </summary>
    public static string AttributionErrorKey(int status, string? code) => code switch
    {
        "self_referral" => "Referrals_Attribute_SelfReferral",
        "already_attributed" => "Referrals_Attribute_Conflict",
        "attribution_window_closed" => "Referrals_Attribute_PastWindow",
        "unknown_code" or "invalid_code" => "Referrals_Attribute_Invalid",
        "rate_limited" => RateLimitedKey,
        _ => status == 429 ? RateLimitedKey : "Referrals_Attribute_Rejected",
    };

    // For a count of exactly 1, a key ending in "_Format" becomes its "_One_Format" twin.
    public static string CountKey(string formatKey, int count) =>
        count == 1 && formatKey.EndsWith("_Format", StringComparison.Ordinal)
            ? formatKey[..^"_Format".Length] + "_One_Format"
            : formatKey;

    /// <summary>
    /// Emails longer than 200 characters are rejected before matching.
    /// </summary>
    private const int MaxEmailLength = 200;
}
