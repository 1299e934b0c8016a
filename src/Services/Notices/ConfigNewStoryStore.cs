using GI_Subtitles.Core.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GI_Subtitles.Services.Notices;

/// <summary>
/// The notice's storage over the shared config: the off switch is
/// read from the live settings file (an edit to it is taken at once); the seen-marks and the
/// queue of balloons still pending live under their own keys.
/// </summary>
public sealed class ConfigNewStoryStore : INewStoryStore
{
    /// <inheritdoc cref="INewStoryStore.Enabled"/>
    public bool Enabled => Config.Get(NewStoryNotices.EnabledKey, true);

    /// <inheritdoc cref="INewStoryStore.Read"/>
    public IReadOnlyList<string> Read(string key) => Config.Get<string[]>(key, null) ?? Array.Empty<string>();

    /// <inheritdoc cref="INewStoryStore.Write"/>
    public void Write(string key, IReadOnlyList<string> values) => Config.Set(key, values.ToArray());
}
