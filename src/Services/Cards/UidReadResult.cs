using System;

namespace GI_Subtitles.Services.Cards
{
    /// <summary>What a UID read found, in which corner, and how long it took.</summary>
    public readonly record struct UidReadResult(string Uid, UidReadOutcome Outcome, UidCorner Corner, TimeSpan Elapsed);
}
