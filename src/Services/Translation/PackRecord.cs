using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using GI_Subtitles.Common;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Services.Translation;

/// <summary>
/// The bytes behind a published fingerprint must be decided from the bytes themselves the first
/// time a client meets the file. A record is kept beside the pack: the published hashes behind
/// it, and the pack's own hash with the exact size and timestamp it had when that hash was taken.
/// Any later difference means the file has moved since.
/// </summary>
public sealed class PackRecord
{
    public const string Suffix = ".packinfo";

    public string? PackSha256 { get; set; }
    public string? DistSha256 { get; set; }
    public long DistSize { get; set; }

    public long LocalSize { get; set; }
    public long LocalWriteUtcTicks { get; set; }

    public static string PathFor(string packPath) => packPath + Suffix;

    /// <summary>
    /// Returns null unless the pack's current size and write time equal the recorded ones, so a
    /// pack changed since hashing counts as unrecorded. Read errors also give null.
    /// </summary>
    public static PackRecord? Read(string packPath)
    {
        try
        {
            var recordPath = PathFor(packPath);
            if (string.IsNullOrEmpty(packPath) || !File.Exists(recordPath) || !File.Exists(packPath))
                return null;
            var r = JsonSerializer.Deserialize<PackRecord>(File.ReadAllText(recordPath), JsonDefaults.Options);
            var info = new FileInfo(packPath);
            return r is not null && r.LocalSize == info.Length
                                 && r.LocalWriteUtcTicks == info.LastWriteTimeUtc.Ticks
                ? r : null;
        }
        catch (Exception ex)
        {
            Log.Info($"PackRecord: {packPath}{Suffix} unreadable ({ex.Message}); treating the pack as unrecorded.");
            return null;
        }
    }

    public static void Write(string packPath, string packSha256, string distSha256, long distSize)
    {
        try
        {
            // Size and write time are taken here, so packSha256 must be the hash of the file as it
            // stands at this call.
            var info = new FileInfo(packPath);
            // A missing pack leaves any existing record untouched.
            if (!info.Exists)
                return;
            var r = new PackRecord
            {
                PackSha256 = packSha256, DistSha256 = distSha256, DistSize = distSize,
                LocalSize = info.Length, LocalWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
            };
            var recordPath = PathFor(packPath);
            // Writing to a temporary file and moving it over means a reader sees either the old
            // record or the complete new one.
            File.WriteAllText(recordPath + ".tmp", JsonSerializer.Serialize(r, JsonDefaults.Indented));
            File.Move(recordPath + ".tmp", recordPath, overwrite: true);
        }
        catch (Exception ex) { Log.Warn($"PackRecord: could not write {packPath}{Suffix}: {ex.Message}"); }
    }

    public static string Sha256OfFile(string path)
    {
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
        // Lowercase hex; comparisons elsewhere ignore case anyway.
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    /// <summary>
    /// Hashes from the stream's current position to its end.
    /// </summary>
    public static string Sha256OfStream(Stream stream) =>
        Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
}
