using System.IO;

namespace GI_Subtitles.Services.Security;

/// <summary>Opens the program's data files for reading.</summary>
public interface IFileProtectionService
{
    Stream OpenRead(string path);
}

/// <summary>
/// Files protected by the device key are not decoded: the program reads plain files only, so a
/// protected file reaches its parser as it is and is reported unreadable there.
/// </summary>
public static class FileProtectionFactory
{
    public static IFileProtectionService Create() => new PlainFiles();

    private sealed class PlainFiles : IFileProtectionService
    {
        public Stream OpenRead(string path) => File.OpenRead(path);
    }
}

/// <summary>A data file's existence and contents, as the catalogs read them.</summary>
public sealed class FileProtectionHelper(IFileProtectionService service)
{
    /// <summary>Asked before opening, so a missing file is told apart from an unreadable one.</summary>
    public bool FileExists(string path) => File.Exists(path);

    public Stream OpenForReading(string path) => service.OpenRead(path);
}
