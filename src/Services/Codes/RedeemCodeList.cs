using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GI_Subtitles.Services.Codes;

/// <summary>Raised when an answer for the asked game cannot be built.</summary>
public sealed class CodesFormatException : Exception
{
    public CodesFormatException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>One game's codes. <c>Active</c> is what the answer put in
/// <c>"active"</c>; <c>ExpiresAt</c> decides what is still usable now.</summary>
public sealed class RedeemCodeList
{
    /// <summary>Most codes an answer may list.</summary>
    public const int MaxCodes = 200;

    /// <summary>Cap on rewards read per code.</summary>
    public const int MaxRewards = 20;

    /// <summary>Accepted code shape: upper-case ASCII letters and digits.
    /// A code that falls outside it is dropped.</summary>
    private static readonly Regex CodeShape = new(
        "^[A-Z0-9]{4,40}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public RedeemCodeList(string game, DateTimeOffset? checkedAt,
                          IReadOnlyList<RedeemCode> active,
                          int expiredCount = 0, DateTimeOffset? listedSince = null)
    {
        Game = game;
        CheckedAt = checkedAt;
        Active = active ?? Array.Empty<RedeemCode>();
        ExpiredCount = expiredCount;
        ListedSince = listedSince;
    }

    public string Game { get; }
    /// <summary>When the list was last checked for this game; null means
    /// "never answered".</summary>
    public DateTimeOffset? CheckedAt { get; }
    public IReadOnlyList<RedeemCode> Active { get; }
    /// <summary>How many codes are listed as expired; these are counted, not listed.</summary>
    public int ExpiredCount { get; }
    /// <summary>The answer's <c>listedSince</c> time. Null if absent.</summary>
    public DateTimeOffset? ListedSince { get; }
    /// <summary>True once a check time is known (possibly with
    /// "no active codes").</summary>
    public bool Checked => CheckedAt is not null;

    /// <summary>Active codes whose expiry — when known — is still ahead of
    /// <paramref name="now"/>.</summary>
    public IReadOnlyList<RedeemCode> ActiveAt(DateTimeOffset now) =>
        Active.Where(c => c.ExpiresAt is null || c.ExpiresAt > now).ToList();

    /// <summary>Parse the answer. Throws <see cref="CodesFormatException"/> if
    /// the answer exists but is unusable for <paramref name="expectedGame"/>;
    /// entries that are individually malformed are skipped.</summary>
    public static RedeemCodeList Parse(string json, string? expectedGame)
    {
        // Whitespace-only bodies count as empty, so they fail here with a format error rather than
        // surfacing as a JSON parse error.
        if (string.IsNullOrWhiteSpace(json))
            throw new CodesFormatException("empty body");

        // Only JsonException is caught; any other exception from parsing leaves this method
        // unwrapped.
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException ex) { throw new CodesFormatException("not JSON", ex); }

        // The document is disposed on every path out of this block, including each throw below.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new CodesFormatException("not an object");

            string? game = Str(root, "game");
            if (string.IsNullOrEmpty(game))
                throw new CodesFormatException("no game");
            // Ordinal match, so "Genshin" and "genshin" are different games. A null expectedGame
            // accepts whatever game the answer names.
            if (expectedGame is not null && !string.Equals(game, expectedGame, StringComparison.Ordinal))
                throw new CodesFormatException($"answer is for {game}, not {expectedGame}");

            DateTimeOffset? checkedAt = null;
            // An explicit null checkedAt is allowed and means "never answered", but any other
            // non-time value rejects the whole answer.
            if (root.TryGetProperty("checkedAt", out var ca)
                && ca.ValueKind != JsonValueKind.Null)
            {
                checkedAt = Time(ca) ?? throw new CodesFormatException("checkedAt is not a time");
            }

            if (!root.TryGetProperty("active", out var active) || active.ValueKind != JsonValueKind.Array)
                throw new CodesFormatException("no active list");
            // The cap counts raw entries before filtering, so 201 entries throw even if most of
            // them would have been dropped as malformed or duplicate.
            if (active.GetArrayLength() > MaxCodes)
                throw new CodesFormatException("too many codes");

            var codes = new List<RedeemCode>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in active.EnumerateArray())
            {
                var code = ParseCode(item);
                // Deduplication runs on the trimmed, upper-cased code, so " abcd " and "ABCD"
                // collapse into one entry and the first occurrence wins.
                if (code is null || !seen.Add(code.Code)) continue;
                codes.Add(code);
            }

            // Only the length of "expired" is read; its entries are never validated, so any array
            // content counts.
            int expired = root.TryGetProperty("expired", out var expiredList)
                && expiredList.ValueKind == JsonValueKind.Array ? expiredList.GetArrayLength() : 0;
            // Unlike checkedAt, a malformed listedSince quietly becomes null instead of throwing.
            DateTimeOffset? listedSince = root.TryGetProperty("listedSince", out var ls)
                ? Time(ls) : null;

            return new RedeemCodeList(game, checkedAt, codes, expired, listedSince);
        }
    }

    /// <summary>One code entry. Returns null when the code itself is unusable;
    /// unusable rewards are dropped but keep the code.</summary>
    private static RedeemCode? ParseCode(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;

        string? raw = Str(item, "code");
        // Trimming and upper-casing happen before the shape check, so lower-case codes in the
        // listing are accepted in upper-case form.
        string? code = raw?.Trim().ToUpperInvariant();
        if (code is null || !CodeShape.IsMatch(code)) return null;

        var rewards = new List<CodeReward>();
        if (item.TryGetProperty("rewards", out var rs) && rs.ValueKind == JsonValueKind.Array)
        {
            // Take runs before filtering, so bad rewards among the first 20 use up slots and
            // anything after the 20th is never read, even if valid.
            foreach (var r in rs.EnumerateArray().Take(MaxRewards))
            {
                if (r.ValueKind != JsonValueKind.Object) continue;
                string? name = Str(r, "name")?.Trim();
                if (string.IsNullOrEmpty(name)) continue;
                // Refuse control characters outright.
                if (name.Any(char.IsControl)) continue;
                // A fractional count or one that does not fit in a long reads as 0, so the reward
                // is dropped.
                long count = r.TryGetProperty("count", out var c)
                    && c.ValueKind == JsonValueKind.Number && c.TryGetInt64(out var n) ? n : 0;
                if (count < 1) continue;
                rewards.Add(new CodeReward(name, count));
            }
        }

        // A time that fails to parse becomes null, which ActiveAt treats as "no known expiry",
        // keeping the code usable.
        DateTimeOffset? firstSeen = item.TryGetProperty("firstSeen", out var fs) ? Time(fs) : null;
        DateTimeOffset? expiresAt = item.TryGetProperty("expiresAt", out var ea) ? Time(ea) : null;

        return new RedeemCode(code, rewards, firstSeen, expiresAt);
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Times without an offset are read as UTC, and every result is shifted to UTC, so
    /// "2024-01-01T00:00" parses as midnight UTC.
    /// </summary>
    private static DateTimeOffset? Time(JsonElement e) =>
        e.ValueKind == JsonValueKind.String
        && DateTimeOffset.TryParse(e.GetString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
            ? t : null;
}
