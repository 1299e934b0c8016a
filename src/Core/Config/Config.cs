/*
 * Holds every setting in one JsonObject cached in memory and backed by config.json. Each Get and
 * SetMany takes the lock and goes through Current, which re-parses the file whenever its write
 * time or length differs from the last stamp. Each SetMany rewrites the whole file and records the
 * new stamp, so its own write does not cause a reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Data;

namespace GI_Subtitles.Core.Config
{
    /// <summary>
    /// The settings: one JSON object in config.json under the data folder. Every write saves the
    /// whole file atomically; a file changed on disk since the last look is read again.
    /// </summary>
    public static class Config
    {
        private static readonly object Gate = new();
        private static JsonObject _values = new();
        private static string? _loadedPath;
        /// <summary>
        /// The file's write time and length at the last read or write; a mismatch means the file
        /// changed and must be parsed again.
        /// </summary>
        private static (DateTime Written, long Length) _loadedStamp;

        public static string FilePath => Path.Combine(GameDataPaths.Root, "config.json");

        public static T Get<T>(string key) => Get<T>(key, default!);

        /// <summary>The stored value, or <paramref name="defaultValue"/> when the key is missing or holds another type.</summary>
        public static T Get<T>(string key, T defaultValue)
        {
            lock (Gate)
            {
                var node = Current()[key];
                if (node is null) return defaultValue;
                // Callers get a deep copy, so changing the returned node cannot alter the cache.
                if (typeof(T) == typeof(JsonNode)) return (T)(object)node.DeepClone();
                try
                {
                    // A value of another shape falls back, e.g. "abc" read as int throws
                    // JsonException and returns the default; JSON null also yields the default.
                    var value = node.Deserialize<T>();
                    return value is null ? defaultValue : value;
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
                {
                    return defaultValue;
                }
            }
        }

        public static bool Has(string key)
        {
            lock (Gate) return Current().ContainsKey(key);
        }

        public static void Set<T>(string key, T value) =>
            SetMany(new[] { new KeyValuePair<string, object?>(key, value) });

        public static void Remove(string key) =>
            SetMany(new[] { new KeyValuePair<string, object?>(key, null) });

        /// <summary>Writes all pairs in one save; a null value removes its key.</summary>
        public static void SetMany(IEnumerable<KeyValuePair<string, object?>> values)
        {
            lock (Gate)
            {
                var current = Current();
                foreach (var (key, value) in values)
                {
                    // A JsonNode may have only one parent, so a passed node is cloned before it
                    // goes into the cache.
                    if (value is null) current.Remove(key);
                    else current[key] = value is JsonNode node ? node.DeepClone() : JsonSerializer.SerializeToNode(value, value.GetType());
                }
                AtomicFile.WriteAllText(FilePath, current.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                // Stamping after the write keeps the next Current from re-reading the file just
                // saved.
                _loadedStamp = Stamp(FilePath);
            }
        }

        /// <summary>The vertical subtitle padding: the Pad key holds [vertical, horizontal], or a lone vertical number.</summary>
        public static int GetPad(int defaultValue) => PadPart(0, defaultValue);

        public static int GetPadHorizontal(int defaultValue) => PadPart(1, defaultValue);

        private static int PadPart(int index, int defaultValue)
        {
            var pad = Get<JsonNode?>("Pad", null);
            if (pad is JsonArray array)
                return index < array.Count && array[index] is JsonValue v && v.TryGetValue(out int part) ? part : defaultValue;
            return index == 0 && pad is JsonValue single && single.TryGetValue(out int lone) ? lone : defaultValue;
        }

        private static JsonObject Current()
        {
            string path = FilePath;
            var stamp = Stamp(path);
            if (path == _loadedPath && stamp == _loadedStamp) return _values;

            // Reset before parsing, so an unreadable or non-object file leaves an empty set and
            // every Get returns its default.
            _values = new JsonObject();
            try
            {
                if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject loaded)
                    _values = loaded;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                GI_Subtitles.Common.Logger.Log.Warn("Settings: config.json could not be read, starting from defaults: " + ex.Message);
            }
            // The stamp is kept even after a failed read, so a broken file is not parsed again on
            // each call until it changes.
            _loadedPath = path;
            _loadedStamp = stamp;
            return _values;
        }

        private static (DateTime, long) Stamp(string path)
        {
            var info = new FileInfo(path);
            // A missing file stamps as (MinValue, -1), so a file that appears later differs and is
            // loaded.
            return info.Exists ? (info.LastWriteTimeUtc, info.Length) : (DateTime.MinValue, -1);
        }
    }
}
