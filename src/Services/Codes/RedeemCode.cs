using System;
using System.Collections.Generic;

namespace GI_Subtitles.Services.Codes;

/// <summary>A reward attached to a code, with the count the listing gave.</summary>
public sealed record CodeReward(string Name, long Count);

/// <summary>A redeemable code with its rewards. <c>FirstSeen</c> and
/// <c>ExpiresAt</c> are optional, and "unknown" is a real state, not a
/// default of "never expires".</summary>
public sealed record RedeemCode(
    string Code,
    IReadOnlyList<CodeReward> Rewards,
    DateTimeOffset? FirstSeen,
    DateTimeOffset? ExpiresAt);
