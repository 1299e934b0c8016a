using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Services.Notices.WhatsNew;

/// <summary>
/// What Kaption can do that this account has not been asked about - the
/// entries, newest first.
/// </summary>
/// <remarks>
/// A catalogue that cannot be read comes as empty, never as an exception: the
/// onboarding is not where a Kaption that otherwise runs falls over because a
/// text file does not parse.
/// </remarks>
public sealed class WhatsNewCatalog
{
    /// <summary>The only shape of the file there is.</summary>
    public const int Schema = 1;

    /// <summary>The resource that ships in the exe.</summary>
    public const string ResourceName = "Kaption.WhatsNew.entries.json";

    /// <summary>The largest file this will read.</summary>
    public const int MaxBytes = 512 * 1024;

    /// <summary>A catalogue with no entries.</summary>
    public static readonly WhatsNewCatalog Empty = new([]);

    /// <summary>What ships in the exe, read once.</summary>
    private static readonly Lazy<WhatsNewCatalog> Shipped = new(LoadEmbedded);

    /// <summary>
    /// A placeholder in the text, `{Case}`: letters only, one word, so that
    /// what is turned never runs into what stands next to it.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{([A-Za-z]+)\}", RegexOptions.Compiled);

    /// <summary>
    /// Entries are sorted newest release first, then by order, then by id with an ordinal compare,
    /// so the same file always gives the same sequence. A null input gives an empty catalogue.
    /// </summary>
    public WhatsNewCatalog(IEnumerable<WhatsNewEntry> entries)
    {
        Entries = (entries ?? [])
            .OrderByDescending(e => e.Since)
            .ThenBy(e => e.Order)
            .ThenBy(e => e.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The entries, newest first; within one release by their order, then by id.
    /// </summary>
    public IReadOnlyList<WhatsNewEntry> Entries { get; }

    /// <summary>
    /// The release at the top of this catalogue. Null when it has nothing to say.
    /// </summary>
    public Version Level => Entries.Count > 0 ? Entries[0].Since : null;

    /// <summary>What the build shipped with, asked once a process.</summary>
    public static WhatsNewCatalog Default => Shipped.Value;

    /// <summary>Read from the exe, and whatever cannot be read says so in the log.</summary>
    private static WhatsNewCatalog LoadEmbedded()
    {
        try
        {
            // A missing resource returns null rather than throwing, so it gets its own warning.
            using var stream = typeof(WhatsNewCatalog).Assembly.GetManifestResourceStream(ResourceName);
            if (stream is null)
            {
                Log.Warn("New in Kaption: the entries are not in this build.");
                return Empty;
            }

            using var reader = new StreamReader(stream);
            // Parse never throws for bad JSON; it reports what it refused through skipped, and
            // each reason is logged here.
            var catalogue = Parse(reader.ReadToEnd(), out var skipped);
            foreach (var reason in skipped)
                Log.Warn("New in Kaption: entry skipped: " + reason);
            return catalogue;
        }
        catch (Exception ex)
        {
            // Anything else, including a failing stream, still comes back as an empty catalogue
            // and never as an exception.
            Log.Warn("New in Kaption: the entries could not be read: " + ex.Message);
            return Empty;
        }
    }

    /// <summary>
    /// Read a file into entries, saying which ones it refused and why.
    ///
    /// Each entry stands or falls alone. A refused entry is not in here - and
    /// why is in <paramref name="skipped"/>.
    /// </summary>
    public static WhatsNewCatalog Parse(string json, out IReadOnlyList<string> skipped)
    {
        var note = new List<string>();
        skipped = note;

        // The limit is checked against the string's length in characters, not its encoded bytes.
        // Blank or oversized text returns empty with nothing noted.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxBytes)
            return Empty;

        try
        {
            // A depth of eight is enough for root, entries, entry, language and games, and refuses
            // anything nested deeper.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;

            // Only a schema 1 object with an entries array is read. GetInt32 throws
            // FormatException on a fractional number such as 1.5, and the catch below turns that
            // into an unreadable file.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema", out var schema)
                || schema.ValueKind != JsonValueKind.Number
                || schema.GetInt32() != Schema
                || !root.TryGetProperty("entries", out var list)
                || list.ValueKind != JsonValueKind.Array)
            {
                note.Add("the file is not a schema " + Schema + " entry list");
                return Empty;
            }

            var entries = new List<WhatsNewEntry>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in list.EnumerateArray())
            {
                var id = Str(raw, "id");
                if (string.IsNullOrWhiteSpace(id))
                {
                    note.Add("an entry without an id");
                    continue;
                }
                // The first entry with an id wins. Later duplicates are skipped, compared
                // case-sensitively.
                if (!ids.Add(id))
                {
                    note.Add(id + ": the id is used twice");
                    continue;
                }

                if (!Version.TryParse(Str(raw, "since"), out var since))
                {
                    note.Add(id + ": no release in \"since\"");
                    continue;
                }

                // The kind must be given in lowercase; "Ask" counts as unknown.
                WhatsNewKind? kind = Str(raw, "kind") switch
                {
                    "ask" => WhatsNewKind.Ask,
                    "info" => WhatsNewKind.Info,
                    _ => null,
                };
                if (kind is null)
                {
                    note.Add(id + ": kind must be \"ask\" or \"info\"");
                    continue;
                }

                var feature = Str(raw, "feature");
                // Only an ask needs a feature, and a feature that is only whitespace counts as
                // missing. The feature is not checked against WhatsNewFeatures.Known here.
                if (kind is WhatsNewKind.Ask && string.IsNullOrWhiteSpace(feature))
                {
                    note.Add(id + ": a question needs a feature to turn on");
                    continue;
                }

                var action = Str(raw, "action");
                var en = Text(raw, "en");
                var pl = Text(raw, "pl");
                if (en is null || pl is null)
                {
                    note.Add(id + ": needs a title and a body in English and in Polish");
                    continue;
                }
                // An action that is only whitespace still needs labels here, but it is then stored
                // as no action at all.
                if (action is not null && (en.Action is null || pl.Action is null))
                {
                    note.Add(id + ": its action has no label in both languages");
                    continue;
                }

                // Non-string and blank game names are dropped quietly rather than refusing the
                // entry.
                var games = raw.TryGetProperty("games", out var g) && g.ValueKind == JsonValueKind.Array
                    ? g.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString()!)
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .ToList()
                    : [];

                // Without a usable integer order, such as 2.5 or a number too large for an int,
                // the entry sorts after all ordered entries in its release.
                var order = raw.TryGetProperty("order", out var o) && o.ValueKind == JsonValueKind.Number &&
                            o.TryGetInt32(out var n) ? n : int.MaxValue;

                entries.Add(new WhatsNewEntry(
                    Id: id,
                    Since: since,
                    Order: order,
                    Kind: kind.Value,
                    Feature: NullIfBlank(feature),
                    Requires: NullIfBlank(Str(raw, "requires")),
                    Games: games,
                    Icon: NullIfBlank(Str(raw, "icon")),
                    Action: NullIfBlank(action),
                    English: en,
                    Polish: pl));
            }

            return new WhatsNewCatalog(entries);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            // Only these three exception types are caught. Anything else goes up to LoadEmbedded's
            // catch.
            note.Add("the file is not readable: " + ex.Message);
            return Empty;
        }
    }

    /// <summary>Every placeholder a text uses, once.</summary>
    public static IReadOnlyCollection<string> PlaceholdersOf(string text)
        => text is null
            ? []
            : Placeholder.Matches(text).Select(m => m.Groups[1].Value).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Turn a text into what it says: `{Case}` becomes the value given for it,
    /// and everything else stays. When any placeholder has no value, the answer
    /// is null - a sentence with <c>{Case}</c> in it is not a sentence.
    /// </summary>
    public static string? Fill(string? text, IReadOnlyDictionary<string, string> values)
    {
        if (text is null)
            return null;

        var missing = false;
        var filled = Placeholder.Replace(text, m =>
        {
            // A blank value counts as missing, so "{Game}" with an empty value makes the whole
            // text null instead of leaving a gap.
            if (values is not null && values.TryGetValue(m.Groups[1].Value, out var value) && !string.IsNullOrWhiteSpace(value))
                return value;

            missing = true;
            // The match is left in place so that Replace can finish, but the result is thrown away
            // below.
            return m.Value;
        });

        return missing ? null : filled;
    }

    /// <summary>One language, and a text that exists in it or does not exist at all.</summary>
    private static WhatsNewText? Text(JsonElement entry, string lang)
    {
        if (!entry.TryGetProperty(lang, out var t) || t.ValueKind != JsonValueKind.Object)
            return null;
        var title = NullIfBlank(Str(t, "title"));
        var body = NullIfBlank(Str(t, "body"));
        // A language with no title or no body counts as absent, which makes the whole entry
        // refused.
        return title is null || body is null
            ? null
            : new WhatsNewText(title, body, NullIfBlank(Str(t, "done")), NullIfBlank(Str(t, "action")));
    }

    /// <summary>A string property, or nothing when it is not one.</summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
