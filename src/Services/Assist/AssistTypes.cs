using System;
using System.IO;
using System.Linq;

namespace GI_Subtitles.Services.Assist
{
    /// <summary>
    /// One answer from a reader.
    /// </summary>
    public readonly record struct AssistReading(string GameId, string ReaderId, AssistOutcome Outcome, AssistRefusal Refusal, int Value, string? Text, DateTimeOffset At)
    {
        /// <summary>A reading that carries no value, only its outcome and refusal.</summary>
        public static AssistReading Nothing(string gameId, string readerId, AssistOutcome outcome, DateTimeOffset at, AssistRefusal refusal = AssistRefusal.None)
            => new(gameId, readerId, outcome, refusal, 0, null, at);
    }

    /// <summary>
    /// A read-only view over a four-byte-per-pixel buffer that a caller owns, for a reader to search without copying it.
    /// </summary>
    /// <remarks>
    /// <para>The view is valid only while its owner keeps the memory alive; a reader that needs the pixels longer makes a copy through <see cref="Span"/>.</para>
    /// </remarks>
    public readonly unsafe struct AssistPixels
    {
        public AssistPixels(nint data, int width, int height)
        {
            Data = data;
            Width = width;
            Height = height;
        }

        public nint Data { get; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>
        /// Rows are assumed tightly packed at four bytes per pixel with no padding.
        /// </summary>
        public int Stride => Width * 4;

        /// <summary>
        /// The pixels as read-only memory, for a caller that only searches them.
        /// </summary>
        public ReadOnlySpan<byte> Span => new((void*)Data, Width * Height * 4);

        /// <summary>An OpenCv Mat that aliases the bytes without copying them.</summary>
        public OpenCvSharp.Mat AsMat() => OpenCvSharp.Mat.FromPixelData(Height, Width, OpenCvSharp.MatType.CV_8UC4, Data, Stride);
    }

    /// <summary>
    /// Saves reader pictures as PNG files in one folder, pruned by file count and total size.
    /// </summary>
    public sealed class AssistSampleSaver
    {
        /// <summary>The name of the folder these pictures are kept under.</summary>
        public const string FolderName = "assist-samples";

        private readonly string _dir;
        private readonly int _maxFiles;
        private readonly long _maxBytes;

        public AssistSampleSaver(string dir, int maxFiles, long maxBytes)
        {
            _dir = dir ?? throw new ArgumentNullException(nameof(dir));
            // Limits are clamped to at least one so a zero or negative setting cannot prune every
            // file.
            _maxFiles = Math.Max(1, maxFiles);
            _maxBytes = Math.Max(1, maxBytes);
        }

        /// <summary>The one folder this game's pictures belong in.</summary>
        public static string FolderFor(string gameId) => Path.Combine(GI_Subtitles.Services.Data.GameDataPaths.Root, FolderName, Path.GetFileName(GI_Subtitles.Services.Data.GameDataPaths.GameDir(gameId)));

        /// <summary>The directory files are written to and pruned in.</summary>
        public string Folder => _dir;

        /// <summary>
        /// Saves a picture as a PNG under this saver's folder, named by when it was taken and its tag, and returns the file's path.
        /// </summary>
        /// <remarks>Returns null where there is nothing to save or the picture does not fit.</remarks>
        public string? Save(OpenCvSharp.Mat? picture, string tag, DateTimeOffset now)
        {
            if (picture == null || picture.Empty() || string.IsNullOrEmpty(tag)) return null;
            if (!OpenCvSharp.Cv2.ImEncode(".png", picture, out var png, (int[]?)null)) return null;
            // A picture larger than the whole size allowance is refused, since pruning would
            // delete it at once.
            if (png.Length > _maxBytes) return null;
            Directory.CreateDirectory(_dir);
            // The sortable UTC timestamp is what lets Prune treat ordinal name order as age order.
            var name = now.UtcDateTime.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture) + "Z-" + tag + ".png";
            var path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, png);
            Prune();
            return path;
        }

        /// <summary>
        /// Removes the oldest files past the count and past the size allowance.
        /// </summary>
        private void Prune()
        {
            // Newest first, because they are named by when they were taken.
            var files = new System.IO.DirectoryInfo(_dir).GetFiles("*.png").OrderByDescending(f => f.Name, StringComparer.Ordinal).ToArray();
            long kept = 0;
            for (var i = 0; i < files.Length; i++)
            {
                // Sizes accumulate from the newest file down, so the newest files are the ones
                // kept.
                kept += files[i].Length;
                // Past either limit every older file goes too; a deletion that fails is left for the next save.
                if (i >= _maxFiles || kept > _maxBytes) { try { files[i].Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            }
        }

        /// <summary>
        /// Deletes a folder and everything in it; true when it is gone or never existed.
        /// </summary>
        public static bool DeleteFolder(string dir)
        {
            try
            {
                // A missing folder, or an empty path, counts as already deleted.
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
