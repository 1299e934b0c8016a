using System.Collections.Generic;

namespace GI_Subtitles.Services.Notices;

/// <summary>
/// Where the new story notice keeps its switch and its lists, so the rules can be run over
/// something other than the shared config file.
/// </summary>
public interface INewStoryStore
{
    /// <summary>Whether the notice is on.</summary>
    bool Enabled { get; }

    /// <summary>The list under <paramref name="key"/>; empty when there is none.</summary>
    IReadOnlyList<string> Read(string key);

    /// <summary>Replaces the list under <paramref name="key"/>.</summary>
    void Write(string key, IReadOnlyList<string> values);
}
