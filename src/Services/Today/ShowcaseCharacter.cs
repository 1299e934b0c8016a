using System.Collections.Generic;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Services.Today;

/// <summary>One character of a linked player's roster read.</summary>
public sealed record ShowcaseCharacter(
    string Id,
    string Name,
    string Element,
    int Level,
    string Icon,
    IReadOnlyList<KeptTalent> Talents);
