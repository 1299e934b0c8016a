/*
 * Holds one game's redeem-code list together with when it was read.
 */
namespace GI_Subtitles.Services.Codes;

public sealed record CodesSnapshot(string Game, RedeemCodeList List, DateTimeOffset ReadAt);
