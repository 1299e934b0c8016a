namespace GI_Subtitles.Services.Characters;

/// <summary>A move's name, its marker and its place in the roster, to mark it in text.</summary>
public sealed class SkillReference
{
    /// <summary>
    /// Null name and marker become empty, so Annotate can read their lengths without null checks.
    /// </summary>
    public SkillReference(string name, string marker, int index)
    {
        Name = name ?? "";
        Marker = marker ?? "";
        Index = index;
    }

    public string Name { get; }

    public string Marker { get; }

    public int Index { get; }
}
