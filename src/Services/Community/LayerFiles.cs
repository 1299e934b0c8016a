using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using GI_Subtitles.Common;

namespace GI_Subtitles.Services.Community
{
    /// <summary>JSON reading and writing of the layer cache files.</summary>
    internal static class LayerFiles
    {
        /// <summary>File version, written into every file's header.</summary>
        public const int Schema = 1;

        private static readonly JsonWriterOptions WriterOptions = new JsonWriterOptions
        {
            Indented = true,
            // Letters of other languages stay in the file as they are - the point of
            // holding the translation in it.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        private static readonly JsonDocumentOptions ReaderOptions = new JsonDocumentOptions
        {
            // A file edited by hand comes with comments and a final comma every so
            // often - loading it as corrupt would throw the fixes away for a comma.
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        };

        /// <summary>
        /// Entries of User.json. A file that is missing, cannot be read or is damaged
        /// gives an empty set. A damaged file is set aside under a name ending in .bad.
        /// </summary>
        /// <param name="path">Path of the file in question.</param>
        public static Dictionary<string, UserFix> ReadUserFixes(string path, out LayerFileState state)
        {
            // Keys are ordinal, so lines that differ only in case stay separate entries.
            var result = new Dictionary<string, UserFix>(StringComparer.Ordinal);
            if (!TryParse(path, out JsonDocument? doc, out state))
                return result;
            using (doc)
            {
                foreach (JsonElement obj in Items(doc!.RootElement, "overrides"))
                {
                    string en = Str(obj, "en");
                    string text = Str(obj, "text");
                    // Whitespace-only keys and empty texts are dropped. A kept key keeps its
                    // original spacing.
                    if (en.Trim().Length == 0 || text.Length == 0)
                        continue;
                    // A line without a save time is older than every kept one.
                    var fix = new UserFix(en, text, Str(obj, "was"), Str(obj, "speaker"), Str(obj, "note"),
                        CommunityEntry.ParseTime(Str(obj, "savedAt")) ?? DateTimeOffset.MinValue);
                    // For a duplicate key, the later entry in the file wins.
                    result[fix.En] = fix;
                }
            }
            return result;
        }

        public static void WriteUserFixes(string path, string? game, string? lang, IEnumerable<UserFix> fixes)
        {
            AtomicFile.WriteAllBytes(path, Build(w =>
            {
                Header(w, game, lang);
                w.WriteStartArray("overrides");
                // Sorted ordinally, so the same set always saves to the same bytes whatever the
                // dictionary order.
                foreach (UserFix fix in System.Linq.Enumerable.OrderBy(fixes, f => f.En, StringComparer.Ordinal))
                {
                    w.WriteStartObject();
                    w.WriteString("en", fix.En);
                    w.WriteString("text", fix.Text);
                    // Empty optional fields are left out. Str reads a missing field back as empty,
                    // so a save and load gives the same fix.
                    if (fix.Was.Length > 0) w.WriteString("was", fix.Was);
                    if (fix.Speaker.Length > 0) w.WriteString("speaker", fix.Speaker);
                    if (fix.Note.Length > 0) w.WriteString("note", fix.Note);
                    // The round-trip ("o") format after conversion to UTC keeps the save time at
                    // full precision.
                    w.WriteString("savedAt", fix.SavedAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }));
        }

        /// <summary>The equivalent of <see cref="ReadUserFixes"/> for the layer of the community.</summary>
        public static Dictionary<string, CommunityEntry> ReadCommunity(string path, out string? since,
            out LayerFileState state)
        {
            var result = new Dictionary<string, CommunityEntry>(StringComparer.Ordinal);
            since = null;
            if (!TryParse(path, out JsonDocument? doc, out state))
                return result;
            using (doc)
            {
                // A file that is a bare array has no since.
                if (doc!.RootElement.ValueKind == JsonValueKind.Object)
                    since = NullIfEmpty(Str(doc.RootElement, "since"));
                foreach (JsonElement obj in Items(doc.RootElement, "entries"))
                {
                    var e = new CommunityEntry(Str(obj, "en"), Str(obj, "target"), Str(obj, "acceptedAt"));
                    // Unlike user fixes, the key is not trimmed. Only a truly empty key or target
                    // is dropped.
                    if (e.En.Length == 0 || e.Target.Length == 0)
                        continue;
                    result[e.En] = e;
                }
            }
            return result;
        }

        public static void WriteCommunity(string path, string? game, string? lang, string? since,
            IEnumerable<CommunityEntry> entries)
        {
            AtomicFile.WriteAllBytes(path, Build(w =>
            {
                Header(w, game, lang);
                if (!string.IsNullOrEmpty(since))
                    w.WriteString("since", since);
                w.WriteStartArray("entries");
                foreach (CommunityEntry e in System.Linq.Enumerable.OrderBy(entries, en => en.En, StringComparer.Ordinal))
                {
                    w.WriteStartObject();
                    w.WriteString("en", e.En);
                    w.WriteString("target", e.Target);
                    if (e.AcceptedAt.Length > 0)
                        w.WriteString("acceptedAt", e.AcceptedAt);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }));
        }

        // ── Reading ───────────────────────────────────────────────────────────

        internal static bool TryParse(string path, out JsonDocument? doc, out LayerFileState state)
        {
            doc = null;
            // A missing file gets one chance to be recovered from an interrupted save before it
            // counts as missing.
            if (!File.Exists(path) && !AtomicFile.RecoverInterruptedSave(path))
            {
                state = LayerFileState.Missing;
                return false;
            }

            byte[] raw;
            try
            {
                raw = File.ReadAllBytes(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Log.Warn("Could not read " + Path.GetFileName(path) + ": " + ex.Message);
                // Locked by another program, not damaged - setting it aside would
                // lose a file that is fine.
                state = LayerFileState.Unreadable;
                return false;
            }

            // A UTF-8 starting marker, as some editors write it, is skipped.
            ReadOnlyMemory<byte> body = raw;
            if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
                body = raw.AsMemory(3);

            // A file that is not valid UTF-8 counts as damaged.
            if (!Utf8.IsValid(body.Span))
                return Damaged(path, "not UTF-8 text", out state);

            try
            {
                // The document reads from raw's buffer and holds pooled memory, so callers dispose
                // it with using.
                doc = JsonDocument.Parse(body, ReaderOptions);
                state = LayerFileState.Loaded;
                return true;
            }
            catch (JsonException ex)
            {
                return Damaged(path, ex.Message, out state);
            }
        }

        private static bool Damaged(string path, string why, out LayerFileState state)
        {
            // Corrupt only when the file really left the path. If it could not be moved it is
            // still there, and the state is Unreadable.
            if (AtomicFile.SetAside(path))
            {
                Logger.Log.Warn(Path.GetFileName(path) + " is damaged (" + why + ") and was set aside as .bad.");
                state = LayerFileState.Corrupt;
            }
            else
            {
                state = LayerFileState.Unreadable;
            }
            return false;
        }

        /// <summary>The entries: the array named <paramref name="name"/>, or a file that is one whole list of them.</summary>
        internal static IEnumerable<JsonElement> Items(JsonElement root, string name)
        {
            // Two shapes load: an object holding the named array, or a root that is the array
            // itself. Items that are not objects are skipped.
            JsonElement arr = root.ValueKind == JsonValueKind.Object ? Property(root, name) : root;
            if (arr.ValueKind != JsonValueKind.Array)
                yield break;
            foreach (JsonElement item in arr.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Object)
                    yield return item;
        }

        internal static string Str(JsonElement obj, string name)
        {
            JsonElement v = Property(obj, name);
            // Numbers, null and other kinds read as empty text, never as their literal.
            if (v.ValueKind != JsonValueKind.String)
                return "";
            try
            {
                return v.GetString() ?? "";
            }
            catch (InvalidOperationException)
            {
                return "";
            }
        }

        /// <summary>
        /// Gives 0 for a missing, non-numeric or out-of-range value, which callers cannot tell from
        /// a real 0.
        /// </summary>
        internal static int Int(JsonElement obj, string name)
            => Property(obj, name).ValueKind == JsonValueKind.Number
                && Property(obj, name).TryGetInt32(out int v) ? v : 0;

        internal static bool? Bool(JsonElement obj, string name)
        {
            JsonElement v = Property(obj, name);
            // Null when absent or not a boolean, so a missing flag differs from false.
            return v.ValueKind == JsonValueKind.True ? true
                : v.ValueKind == JsonValueKind.False ? false : (bool?)null;
        }

        /// <summary>A property, or a missing element for a file that carries none.</summary>
        private static JsonElement Property(JsonElement obj, string name)
        {
            // default(JsonElement) has ValueKind Undefined, which every reader above treats as
            // absent.
            if (obj.ValueKind != JsonValueKind.Object)
                return default;
            try
            {
                return obj.TryGetProperty(name, out JsonElement v) ? v : default;
            }
            catch (InvalidOperationException)
            {
                return default;
            }
        }

        private static string? NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

        // ── Writing ───────────────────────────────────────────────────────────

        private static void Header(Utf8JsonWriter w, string? game, string? lang)
        {
            // schema is always written. game and lang are written only when known.
            w.WriteNumber("schema", Schema);
            if (!string.IsNullOrEmpty(game)) w.WriteString("game", game);
            if (!string.IsNullOrEmpty(lang)) w.WriteString("lang", lang);
        }

        internal static byte[] Build(Action<Utf8JsonWriter> body)
        {
            using (var ms = new MemoryStream())
            {
                // The writer is disposed, and so flushed, before ToArray. Reading the stream
                // earlier would miss buffered output.
                using (var w = new Utf8JsonWriter(ms, WriterOptions))
                {
                    w.WriteStartObject();
                    body(w);
                    w.WriteEndObject();
                }
                return ms.ToArray();
            }
        }
    }
}
