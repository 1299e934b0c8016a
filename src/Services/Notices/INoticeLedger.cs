using System;

namespace GI_Subtitles.Services.Notices;

/// <summary>
/// What <see cref="NoticeGate"/> reads and stamps between launches: the day's limit, the gap
/// between pop-ups, and the counted day with its running total.
/// </summary>
public interface INoticeLedger
{
    /// <summary>How many pop-ups a day may bring.</summary>
    int MaxPerDay { get; }

    /// <summary>The least wait between two pop-ups.</summary>
    TimeSpan Gap { get; }

    /// <summary>The counted day (yyyy-MM-dd), or null before the first pop-up.</summary>
    string Day { get; }

    /// <summary>How many pop-ups the counted day has seen.</summary>
    int Count { get; }

    /// <summary>Stamps the counted day and its running total.</summary>
    void Save(string day, int count);
}
