using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GI_Subtitles.Services.Characters;

/// <summary>
/// A talent domain: the items it can drop, the weekdays it is open, and when it started if it
/// is limited.
/// </summary>
/// <param name="City">Index into the city list.</param>
/// <param name="Days">Which weekdays the domain is open.</param>
/// <param name="Since">Start date of a limited domain, or null for an always-on one.</param>
public sealed record TalentDomain(
    string Name,
    int City,
    IReadOnlyList<int> Days,
    IReadOnlyList<DomainItem> Items,
    string? Since = null);

/// <summary>One item a talent domain can drop.</summary>
public sealed record DomainItem(int Id, string Name, int Rarity);

/// <summary>A named material reference, with its icon.</summary>
public sealed record MaterialRef(string Name, string Image);

/// <summary>
/// One talent with its icon, its order and the teaching books it needs.
/// </summary>
/// <param name="Id">Talent id.</param>
/// <param name="Name">Talent name.</param>
/// <param name="Icon">Talent icon.</param>
/// <param name="Order">Talent order.</param>
/// <param name="Books">Teaching books.</param>
public sealed record TalentEntry(
    string Id,
    string Name,
    string Icon,
    IReadOnlyList<string> Order,
    IReadOnlyList<string> Books);

/// <summary>
/// One of a character's kept talents. Level is the talent's current level, Bonus how many
/// levels are added on top.
/// </summary>
public sealed record KeptTalent(string Kind, string Short, int Level, int Bonus);

/// <summary>
/// A character's kept level and talents.
/// </summary>
public sealed record KeptCharacter(
    string Id,
    int Level,
    IReadOnlyList<KeptTalent> Talents);
