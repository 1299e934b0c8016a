using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GI_Subtitles;

namespace GI_Subtitles.Views
{
    public static class IconImages
    {
        /// <summary>
        /// The key holds the path as given, the size and the write time. A rewritten file misses
        /// and decodes again, while its old entry stays until the next clear.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ImageSource> Loaded =
            new(StringComparer.OrdinalIgnoreCase);

        private static readonly LinkedList<(string Key, ImageSource Source)> Large = new();

        private const int CacheLimit = 512;
        /// <summary>
        /// 8 MiB = 8,388,608 bytes. Larger files are never decoded.
        /// </summary>
        private const long MaxFileBytes = 8L * 1024 * 1024;
        private const int LargeLimit = 6;

        public static ImageSource Load(string path, int displaySize)
        {
            if (string.IsNullOrWhiteSpace(path) || displaySize <= 0)
            {
                return null;
            }

            try
            {
                // Only rooted paths are read. Relative paths and paths starting with \\ give null.
                if (!Path.IsPathRooted(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    return null;
                }

                var file = new FileInfo(path);
                if (!file.Exists || file.Length == 0 || file.Length > MaxFileBytes)
                {
                    return null;
                }

                var key = path + "|" + displaySize + "|" + file.LastWriteTimeUtc.Ticks;
                if (Loaded.TryGetValue(key, out var existing))
                {
                    return existing;
                }

                var image = new BitmapImage();
                // Other processes may keep writing or deleting the file while it is read.
                using (var read = new FileStream(
                           path,
                           FileMode.Open,
                           FileAccess.Read,
                           FileShare.ReadWrite | FileShare.Delete))
                {
                    image.BeginInit();
                    // OnLoad reads the whole stream inside EndInit, so the stream can be closed
                    // straight after it.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    // Decoded at twice the display size, so 32 becomes 64 pixels wide. The height
                    // follows the aspect ratio.
                    image.DecodePixelWidth = displaySize * 2;
                    image.StreamSource = read;
                    image.EndInit();
                }

                // Freeze before publishing so every view thread may read the
                // shared source. The cache clears once it reaches its limit.
                image.Freeze();
                // There is no per-entry eviction. At 512 entries everything is dropped and the
                // cache refills from new loads.
                if (Loaded.Count >= CacheLimit)
                {
                    Loaded.Clear();
                }

                // The indexer overwrites, so two threads decoding the same key at once simply
                // leave the later image.
                Loaded[key] = image;
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// High-resolution image decoded at the given pixel height.
        ///
        /// Load stores icons decoded to 2× the display size, which would blur
        /// a large banner. This decodes the file itself at the requested height.
        ///
        /// A small most-recently-used list keeps the last few decoded images
        /// and drops everything else.
        /// </summary>
        public static ImageSource LoadLarge(string path, int decodeHeight)
        {
            if (string.IsNullOrWhiteSpace(path) || decodeHeight <= 0)
            {
                return null;
            }

            // Hit again? Promote it and decode nothing.
            var cached = LargeCachedOrNull(path, decodeHeight);
            if (cached is not null)
            {
                return cached;
            }

            try
            {
                if (!Path.IsPathRooted(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    return null;
                }

                var file = new FileInfo(path);
                if (!file.Exists || file.Length == 0 || file.Length > MaxFileBytes)
                {
                    return null;
                }

                var image = new BitmapImage();
                using (var read = new FileStream(
                           path,
                           FileMode.Open,
                           FileAccess.Read,
                           FileShare.ReadWrite | FileShare.Delete))
                {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;

                    // Pinned to the height only, the width follows from the
                    // image's own aspect — pinning both would stretch it.
                    image.DecodePixelHeight = decodeHeight;
                    image.StreamSource = read;
                    image.EndInit();
                }

                image.Freeze();
                // The list is shared across threads and LinkedList has no locking of its own.
                lock (Large)
                {
                    // The newest image goes to the front and the oldest are dropped from the back,
                    // keeping at most six.
                    Large.AddFirst((LargeKey(file, decodeHeight), image));
                    while (Large.Count > LargeLimit)
                    {
                        Large.RemoveLast();
                    }
                }

                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The large image if — and only if — it is already decoded.
        /// A hit is moved to the front of the list; nothing is decoded here.
        /// </summary>
        public static ImageSource LargeCachedOrNull(string path, int decodeHeight)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                var file = new FileInfo(path);
                if (!file.Exists)
                {
                    return null;
                }

                // The key uses the full path, unlike Load's key, which uses the path as passed.
                var key = LargeKey(file, decodeHeight);
                lock (Large)
                {
                    for (var node = Large.First; node is not null; node = node.Next)
                    {
                        if (node.Value.Key == key)
                        {
                            Large.Remove(node);
                            Large.AddFirst(node);
                            return node.Value.Source;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static string LargeKey(FileInfo file, int h) =>
            file.FullName + "|" + h + "|" + file.LastWriteTimeUtc.Ticks;

        /// <summary>
        /// An image already cached by Load, or null — never decodes.
        /// </summary>
        public static ImageSource CachedOrNull(string path, int displaySize)
        {
            if (string.IsNullOrWhiteSpace(path) || displaySize <= 0)
            {
                return null;
            }

            try
            {
                var file = new FileInfo(path);
                if (!file.Exists)
                {
                    return null;
                }

                // The key must be built exactly as in Load, or cached icons are never found.
                var key = path + "|" + displaySize + "|" + file.LastWriteTimeUtc.Ticks;
                return Loaded.TryGetValue(key, out var found) ? found : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parameter is the requested icon size in device-independent pixels.
        /// Converter parameters arrive as strings in some bindings.
        /// </summary>
        internal static int SizeFrom(object parameter)
        {
            // Null, non-numeric or non-int parameters give 32. Zero or negative values pass
            // through, and Load then returns null for them.
            if (parameter is int direct)
            {
                return direct;
            }

            return int.TryParse(parameter as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : 32;
        }
    }

    /// <summary>
    /// Binds an icon path to its cached decode, so the overview's rows share the images
    /// PrepareVisuals already decoded; the parameter is the size in DIPs.
    /// </summary>
    public sealed class IconImageConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            IconImages.Load(value as string, IconImages.SizeFrom(parameter));

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
