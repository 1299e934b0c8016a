using System;
using System.Collections.Generic;
using System.Linq;

namespace GI_Subtitles.Services.Today;

/// <summary>
/// Today's farming card: the weekday, the countdown to the next reset, the books and
/// weapon-ascension rows to farm, and a link to the full list.
/// </summary>
public sealed class FarmCardModel
{
    /// <summary>Row cap.</summary>
    public const int MaxRows = 5;

    /// <summary>How many step bars to show under one row's name.</summary>
    public const int MaxStepsPerRow = 2;

    /// <summary>The weekday the card applies to.</summary>
    public System.DayOfWeek Weekday { get; init; }
    /// <summary>Whether the card is for a Sunday.</summary>
    public bool IsSunday => Weekday == System.DayOfWeek.Sunday;
    /// <summary>The viewer's next reset.</summary>
    public DateTimeOffset Reset { get; init; }
    /// <summary>"Now", to count down from.</summary>
    public DateTimeOffset Now { get; init; }
    /// <summary>Time to that reset &#8212; the card&#x2019;s one timer.</summary>
    public TimeSpan ResetIn => Reset > Now ? Reset - Now : TimeSpan.Zero;

    /// <summary>Player state shown on the card.</summary>
    public FarmPlayerState Player { get; init; }

    /// <summary>Number of rows cut off by the row cap.</summary>
    public int MoreRows { get; init; }

    /// <summary>Estimated number of characters to read on the card.</summary>
    public int ReadingChars =>
        // header, then each book (series + region), each row (name + steps), and the player note
        40
        + Books.Sum(b => b.Series.Length + b.Region.Length)
        + Rows.Sum(r => r.Name.Length + r.Steps.Count * 14)
        + (Player == FarmPlayerState.Rows ? 0 : 60);

    /// <summary>All distinct icon URLs the card shows, for the caller to fetch.</summary>
    public IEnumerable<string> IconUrls() =>
        Books.Select(b => b.IconUrl)
            .Concat(Rows.Select(r => r.IconUrl))
            .Concat(Rows.SelectMany(r => r.Steps).Select(s => s.IconUrl))
            .Where(u => !string.IsNullOrEmpty(u))
            .Distinct();

    /// <summary>The books to farm today.</summary>
    public IReadOnlyList<FarmBook> Books { get; init; } = Array.Empty<FarmBook>();

    /// <summary>The weapon-ascension rows.</summary>
    public IReadOnlyList<FarmRow> Rows { get; init; } = Array.Empty<FarmRow>();

    /// <summary>Where the full list link goes.</summary>
    public string FullListUrl { get; init; } = "";
}

/// <summary>One book on the farming card.</summary>
public sealed class FarmBook
{
    /// <summary>Domain id.</summary>
    public string Domain { get; init; } = "";
    /// <summary>Series name.</summary>
    public string Series { get; init; } = "";
    /// <summary>Region name.</summary>
    public string Region { get; init; } = "";
    /// <summary>Book artwork URL.</summary>
    public string IconUrl { get; init; }
    /// <summary>Local path of the downloaded artwork.</summary>
    public string IconPath { get; set; }
    /// <summary>Count owned by the player.</summary>
    public int Mine { get; init; }
    /// <summary>Names of the items of this book.</summary>
    public IReadOnlyList<string> Items { get; init; } = Array.Empty<string>();
}

/// <summary>One step bar under a row.</summary>
public sealed class FarmStep
{
    /// <summary>Level of the step.</summary>
    public int Level { get; init; }
    /// <summary>Target level.</summary>
    public int Target { get; init; }
    /// <summary>Bonus amount.</summary>
    public int Bonus { get; init; }
    /// <summary>Rate tier.</summary>
    public int Tier { get; init; }
    /// <summary>Count towards this step.</summary>
    public int Count { get; init; }
    /// <summary>Item id.</summary>
    public string Item { get; init; } = "";
    /// <summary>Item artwork URL.</summary>
    public string IconUrl { get; init; }
    /// <summary>Local path of the downloaded artwork.</summary>
    public string IconPath { get; set; }
    /// <summary>Series name of the book.</summary>
    public string Series { get; init; } = "";
    /// <summary>Step kind.</summary>
    public string Kind { get; init; } = "";
    /// <summary>Short label.</summary>
    public string Short { get; init; } = "";
    /// <summary>Whether the step is crown-flagged.</summary>
    public bool Crown { get; init; }
    /// <summary>Whether this step is the top tier.</summary>
    public bool IsTop { get; init; }
}

/// <summary>One weapon-ascension row on the farming card.</summary>
public sealed class FarmRow
{
    /// <summary>Weapon id.</summary>
    public string Id { get; init; } = "";
    /// <summary>Weapon name.</summary>
    public string Name { get; init; } = "";
    /// <summary>First letter of the name, upper-cased; "?" when the name is empty.</summary>
    public string Initial => Name.Length > 0 ? Name.Substring(0, 1).ToUpperInvariant() : "?";
    /// <summary>Current level.</summary>
    public int Level { get; init; }
    /// <summary>Weapon artwork URL.</summary>
    public string IconUrl { get; init; }
    /// <summary>Local path of the downloaded artwork.</summary>
    public string IconPath { get; set; }
    /// <summary>Element.</summary>
    public string Element { get; init; } = "";
    /// <summary>The step bars of this row.</summary>
    public IReadOnlyList<FarmStep> Steps { get; init; } = Array.Empty<FarmStep>();
}
