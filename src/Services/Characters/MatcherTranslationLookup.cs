using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using GI_Subtitles.Common;
using GI_Subtitles.Services.Text;
using GI_Subtitles.Services.Translation;

namespace GI_Subtitles.Services.Characters;

/// <summary>
/// Looks an English string up in the current matcher's exact table. Results are cached per
/// matcher, and the cache is dropped whenever the matcher changes.
/// </summary>
public sealed class MatcherTranslationLookup(Func<OptimizedMatcher?> current) : ITranslationLookup
{
    /// <summary>
    /// Once full, new results are returned but not stored; existing entries stay until the matcher
    /// changes.
    /// </summary>
    private const int MaxCacheEntries = 20_000;

    private readonly Func<OptimizedMatcher?> _current = current ?? (() => null);
    private readonly object _gate = new();
    private OptimizedMatcher? _cacheOwner;
    private ConcurrentDictionary<string, string?> _cache = new(StringComparer.Ordinal);

    public bool TryTranslateExact(string english, out string? translated)
    {
        translated = null;
        if (string.IsNullOrWhiteSpace(english)) { return false; }

        OptimizedMatcher? matcher;
        // A throwing provider is treated as no matcher rather than surfacing to the caller.
        try { matcher = _current(); } catch { return false; }
        if (matcher is null) { return false; }

        var cache = CacheFor(matcher);
        // Misses are cached as null too, so a failed lookup is not repeated for the same text.
        if (cache.TryGetValue(english, out var cached)) { translated = cached; return cached is not null; }

        string? result = null;
        try
        {
            // Tried in order: the text as given, then with real breaks written as the table's
            // escaped "\n", then the markup-free index.
            if (matcher.TryGetExactValue(english, out var value)
                || (english.IndexOf('\n') >= 0 && matcher.TryGetExactValue(english.Replace("\n", "\\n"), out value))
                || TryPlainKey(matcher, english, out value))
            {
                result = ResolvePlaceholders(value);
            }
        }
        catch (Exception ex) { Logger.Log.Warn("Translation lookup failed: " + ex.Message); }

        if (cache.Count < MaxCacheEntries) { cache[english] = result; }
        translated = result;
        return result is not null;
    }

    private static readonly Regex LayoutTag = new(@"\{LAYOUT_([A-Z]+)#([^{}]*)\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SpaceRuns = new(@"[ \t]{2,}", RegexOptions.Compiled);
    private static readonly Regex SpaceBeforeBreak = new(@"[ \t]+(?=\n)", RegexOptions.Compiled);

    /// <summary>
    /// A string reduced to the words the player reads: the leading mark and layout tags dropped
    /// (or the PC variant kept), escaped breaks turned into real ones, markup stripped and
    /// spaces folded.
    /// </summary>
    internal static string PlainText(string? s, bool keepPcVariant = false)
    {
        if (string.IsNullOrEmpty(s)) { return ""; }
        // A leading '#' mark is not part of the words.
        if (HasPlaceholderMark(s)) { s = s[1..]; }
        if (s.IndexOf("{LAYOUT_", StringComparison.Ordinal) >= 0)
        {
            // With keepPcVariant, "{LAYOUT_PC#Click}" keeps "Click" and every other layout tag
            // drops out; otherwise all go.
            s = LayoutTag.Replace(s, m => keepPcVariant && m.Groups[1].Value == "PC" ? m.Groups[2].Value : "");
        }
        s = GameTextFormatter.StripMarkup(s.Replace("\\n", "\n"));
        // Folding runs first, then spaces before a break are cut, so "a  \n" becomes "a\n".
        s = SpaceBeforeBreak.Replace(SpaceRuns.Replace(s, " "), "");
        return s.Trim();
    }

    /// <summary>
    /// A raw game value made readable: the leading mark dropped, the PC layout variant kept and
    /// escaped line breaks turned into real ones.
    /// </summary>
    internal static string? ResolvePlaceholders(string? value)
    {
        if (string.IsNullOrEmpty(value)) { return value; }
        if (HasPlaceholderMark(value)) { value = value[1..]; }
        if (value.IndexOf("{LAYOUT_", StringComparison.Ordinal) >= 0) { value = LayoutTag.Replace(value, m => m.Groups[1].Value == "PC" ? m.Groups[2].Value : ""); }
        return value.Replace("\\n", "\n");
    }

    /// <summary>
    /// A '#' counts as a mark only when followed by a non-digit and the text holds a brace later,
    /// so "#1" and plain "#tag" stay intact.
    /// </summary>
    private static bool HasPlaceholderMark(string s) => s.Length > 1 && s[0] == '#' && !char.IsDigit(s[1]) && s.IndexOf('{') > 0;

    /// <summary>Keys with tags, braces or doubled spaces need a plain form.</summary>
    private static bool NeedsPlainForm(string key) => key.IndexOf('<') >= 0 || key.IndexOf('{') >= 0
        || key.IndexOf("  ", StringComparison.Ordinal) >= 0;

    /// <summary>
    /// The fallback for a line whose table key holds the same words with markup around them.
    /// The plain-key index builds once per matcher.
    /// </summary>
    private bool TryPlainKey(OptimizedMatcher matcher, string english, out string? value)
    {
        value = null;
        Dictionary<ulong, int> index;
        lock (_gate)
        {
            // Rebuilt whenever the matcher object changes; the build runs under the lock so
            // concurrent callers wait instead of building twice.
            if (_plainKeysOwner != matcher) { _plainKeysOwner = matcher; _plainKeys = BuildPlainKeys(matcher); }
            index = _plainKeys!;
        }
        var plain = PlainText(english);
        // The text's own plain form is looked up, so "Hello  world" matches a key "<b>Hello</b>
        // world".
        if (plain.Length == 0 || !index.TryGetValue(Hash(plain), out var i)) { return false; }
        // Hashes can collide, so the key's own plain form must match.
        var key = matcher.OriginalKeyAt(i);
        if (key is null || (PlainText(key) != plain && PlainText(key, keepPcVariant: true) != plain)) { return false; }
        value = matcher.ValueAt(i);
        return !string.IsNullOrEmpty(value);
    }
    private Dictionary<ulong, int>? _plainKeys;
    private OptimizedMatcher? _plainKeysOwner;

    internal static Dictionary<ulong, int> BuildPlainKeys(OptimizedMatcher matcher)
    {
        var map = new Dictionary<ulong, int>();
        var count = matcher.EntryCount;
        for (var i = 0; i < count; i++)
        {
            var key = matcher.OriginalKeyAt(i);
            // Keys without markup already match by the exact lookup and are left out to keep the
            // index small.
            if (string.IsNullOrEmpty(key) || !NeedsPlainForm(key)) { continue; }
            var plain = PlainText(key);
            // TryAdd keeps the first entry for a hash, so a later key with the same plain form is
            // never reached.
            if (plain.Length > 0) { map.TryAdd(Hash(plain), i); }
            if (key.IndexOf("{LAYOUT_", StringComparison.Ordinal) >= 0)
            {
                var pc = PlainText(key, keepPcVariant: true);
                if (pc.Length > 0) { map.TryAdd(Hash(pc), i); }
            }
        }
        return map;
    }

    private static ulong Hash(string s)
    {
        // FNV-1a over the chars.
        const ulong offset = 14695981039346656037ul, prime = 1099511628211ul;
        var hash = offset;
        // Each UTF-16 char is mixed in whole, not byte by byte.
        foreach (var ch in s) { hash = (hash ^ ch) * prime; }
        return hash;
    }

    private ConcurrentDictionary<string, string?> CacheFor(OptimizedMatcher matcher)
    {
        lock (_gate)
        {
            // Compared by reference: a new matcher, even with the same contents, starts an empty
            // cache.
            if (_cacheOwner != matcher)
            {
                _cacheOwner = matcher;
                _cache = new ConcurrentDictionary<string, string?>(StringComparer.Ordinal);
            }
            return _cache;
        }
    }
}
