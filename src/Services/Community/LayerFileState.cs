namespace GI_Subtitles.Services.Community;

/// <summary>
/// How reading a layer file went. Only <see cref="Unreadable"/> keeps a layer unloaded, so the
/// next access tries again and nothing is written over the file meanwhile.
/// </summary>
internal enum LayerFileState
{
    /// <summary>Read and parsed.</summary>
    Loaded,

    /// <summary>No file there.</summary>
    Missing,

    /// <summary>Damaged, and set aside as .bad.</summary>
    Corrupt,

    /// <summary>Could not be read (locked), or a damaged file could not be moved away.</summary>
    Unreadable,
}
