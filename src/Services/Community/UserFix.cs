using System;

namespace GI_Subtitles.Services.Community;

/// <summary>
/// One saved tweak of a subtitle line: the English source, the new text, what it replaced, the
/// speaker, a note and when it was saved. Immutable.
/// </summary>
public sealed class UserFix
{
    /// <summary>
    /// Null inputs become empty strings, so no property is ever null; only the English source is
    /// trimmed, which keeps it matching community entries keyed the same way.
    /// </summary>
    public UserFix(string en, string text, string was, string speaker, string note, DateTimeOffset savedAt)
    {
        En = (en ?? "").Trim();
        Text = text ?? "";
        Was = was ?? "";
        Speaker = speaker ?? "";
        Note = note ?? "";
        SavedAt = savedAt;
    }

    /// <summary>The cue's English text, trimmed.</summary>
    public string En { get; }

    /// <summary>The tweaked translation, exactly as typed.</summary>
    public string Text { get; }

    /// <summary>The text this tweak replaced.</summary>
    public string Was { get; }

    /// <summary>The speaker of the line; empty when none is known.</summary>
    public string Speaker { get; }

    /// <summary>Free-text note about the tweak.</summary>
    public string Note { get; }

    /// <summary>
    /// Kept as given, with its offset; nothing here converts it to UTC.
    /// </summary>
    public DateTimeOffset SavedAt { get; }
}
