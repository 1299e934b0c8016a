namespace GI_Subtitles.Services.Characters;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// The action tags a rotation is written in, and the words and counts each of its turns
/// is shown with.
/// </summary>
public static class RotationNotation
{
    /// <summary>The actions a rotation is written from, in the tags the pages already use.</summary>
    public const string Skill = "E", Burst = "Q", Normal = "N", Charged = "CA",
        Plunge = "P", Dash = "D", Combo = "combo", HoldTag = "H", HoldWord = "hold";

    /// <summary>Where a rotation came from: a guide's own, or suggested by the model.</summary>
    public const string OriginGuide = "guide", OriginModel = "model";

    /// <summary>Whether the value is one of the known origins.</summary>
    public static bool IsOrigin(string origin) => origin == OriginGuide || origin == OriginModel;

    /// <summary>The sign written before a turn's count.</summary>
    public const char Times = '×';

    /// <summary>The action tags a rotation may use.</summary>
    static readonly string[] Tokens = { Skill, Burst, Normal, "CA", "P", "D", "combo" };

    /// <summary>
    /// The same array as the tags, read-only to callers so the set cannot be changed from outside.
    /// </summary>
    public static IReadOnlyList<string> Actions => Tokens;

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "e" or "Combo" is not an action; null is never
    /// one.
    /// </summary>
    public static bool IsAction(string token) => token != null && System.Array.IndexOf(Tokens, token) >= 0;

    /// <summary>
    /// The generic name of each action, used where a game has no word of its own.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> Terms =
        new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["E"] = "Skill",
            ["Q"] = "Ultimate",
            ["N"] = "Normal Attack",
            ["CA"] = "Charged Attack",
            ["P"] = "Plunging Attack",
            ["D"] = "Dash",
            ["combo"] = "Combo",
        };

    /// <summary>
    /// Per-game names for actions, overriding the generic ones.
    /// </summary>
    static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> GameTerms =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["genshin"] = new Dictionary<string, string>
            {
                ["E"] = "Elemental Skill",
                ["Q"] = "Elemental Burst",
            },
            ["starrail"] = new Dictionary<string, string> { ["N"] = "Basic ATK" },
            ["zzz"] = new Dictionary<string, string>
            {
                ["E"] = "Special Attack",
                ["N"] = "Basic Attack",
                ["D"] = "Dodge",
            },
        };

    /// <summary>
    /// The action's name in a game, followed by the move's own name: a name that already
    /// begins with the action's name is not repeated.
    /// </summary>
    public static string Name(string action, string game, string skillName)
    {
        // Only the term decides whether the move's name repeats it, so with a per-game term
        // "Skill: X" gets "Elemental Skill: " in front in genshin.
        var term = Term(action, game);
        // With no move's name the term alone is the name, never "Term: ".
        if (string.IsNullOrEmpty(skillName)) return term;
        // The check needs the colon, so "Elemental Skill Burst" still gets the term in front,
        // while "elemental skill: X" is kept as written.
        return skillName.StartsWith(term + ":", System.StringComparison.OrdinalIgnoreCase)
            ? skillName : term + ": " + skillName;
    }

    /// <summary>
    /// What a game calls the action, falling back to the generic term, then to the tag itself.
    /// </summary>
    public static string Term(string action, string game)
    {
        // The game's table is looked up without regard to case, but the action within it is
        // matched exactly; a game with no entry for an action falls through to the generic term.
        if (game != null && GameTerms.TryGetValue(game, out var perGame) &&
            perGame.TryGetValue(action ?? "", out var own))
            return own;
        // An unknown tag is shown as itself, and null as empty, so a turn always has a name to
        // print.
        return Terms.TryGetValue(action ?? "", out var word) ? word : action ?? "";
    }

    /// <summary>
    /// One turn in words: the action's name in the game, its count and its marker.
    /// </summary>
    public static string Describe(string action, int count, string game, string skillName, string marker) =>
        Describe(Name(action, game, skillName), "", count, marker, null);

    /// <summary>
    /// A turn's name, or either of two names, with its count, its marker and its flags in brackets.
    /// </summary>
    public static string Describe(string name, string altName, int count, string marker,
        IEnumerable<string> flags)
    {
        // A null name with an alternative prints as " / alt", since only the single-name case
        // replaces null.
        var names = string.IsNullOrEmpty(altName) ? name ?? "" : name + " / " + altName;
        // The count shows only above one: 3 gives "×3", while 1, 0 and negative counts show
        // nothing.
        var times = count > 1 ? $"{Times}{count.ToString(CultureInfo.InvariantCulture)}" : "";
        // Empty and null flags are dropped, so no empty brackets or stray commas appear.
        var words = string.Join(", ", (flags ?? Enumerable.Empty<string>()).Where(w => !string.IsNullOrEmpty(w)));
        // Empty parts are left out, so the output never has doubled or trailing spaces; for
        // example "Skill ×2 * (hold)".
        return string.Join(" ", new[] { names, times, marker ?? "", words.Length > 0 ? "(" + words + ")" : "" }
            .Where(s => s.Length > 0));
    }

    /// <summary>The words for a turn's flags, in English where no words are given.</summary>
    public static IReadOnlyList<string> Flags(bool choice, bool hold, bool optional, RotationWords words)
    {
        // A null word set falls back to English, so the flags are never null.
        words ??= RotationWords.English;
        // The flags keep a fixed order of either, hold, optional, whatever order the caller thinks
        // of them in.
        var flags = new List<string>(3);
        if (choice) flags.Add(words.Either);
        if (hold) flags.Add(words.Hold);
        if (optional) flags.Add(words.Optional);
        return flags;
    }

    /// <summary>
    /// One turn as a list shows it: its label, "hold" if held, its count, brackets when it is
    /// optional, and its marker last.
    /// </summary>
    public static string Text(string action, int count, bool hasIcon,
        string marker = "", bool hold = false, string alt = "", bool optional = false)
    {
        // The count is worked out from the same action, icon and alternative as the label, so a
        // basic with no icon carries it in the label and not a second time.
        var countText = Count(action, count, hasIcon, alt);
        var body = Label(action, count, hasIcon, alt) + (hold ? " hold" : "") +
            (countText.Length > 0 ? " " + countText : "");
        // The brackets wrap the label, hold and count but not the marker, so "(N3)*" keeps its
        // asterisk outside.
        return (optional ? "(" + body + ")" : body) + marker;
    }

    /// <summary>Whether the action has an icon of its own to show.</summary>
    public static bool HasIconSlot(string action, bool hasIcon) =>
        hasIcon && action is Skill or Burst or Normal;

    /// <summary>Whether a turn's either-or options both have one to show themselves with.</summary>
    public static bool HasIconSlot(string action, bool hasIcon, string alt, bool altHasIcon) =>
        HasIconSlot(action, hasIcon) &&
            (string.IsNullOrEmpty(alt) || HasIconSlot(alt, altHasIcon));

    /// <summary>
    /// Only an iconless basic with a count above one folds the count in: N with 3 and no icon gives
    /// "N3"; with an icon it stays "N".
    /// </summary>
    public static string Label(string action, int count, bool hasIcon) =>
        action switch
        {
            Combo => "Combo",
            // A basic with no icon carries its count in its label.
            Normal when !hasIcon && count > 1 => Normal + count.ToString(CultureInfo.InvariantCulture),
            _ => action ?? "",
        };

    /// <summary>
    /// The count after a turn, empty for one, and for a basic with no icon, whose label
    /// carries it.
    /// </summary>
    public static string Count(string action, int count, bool hasIcon) =>
        count <= 1 || (action == Normal && !hasIcon) ? ""
        : $"{Times}{count.ToString(CultureInfo.InvariantCulture)}";

    // With an alternative, both labels are shown once and the count follows them.
    public static string Label(string action, int count, bool hasIcon, string alt) =>
        string.IsNullOrEmpty(alt) ? Label(action, count, hasIcon)
            : Label(action, 1, hasIcon) + " / " + Label(alt, 1, hasIcon);

    /// <summary>
    /// With an alternative the count always follows both labels, even for an iconless basic, since
    /// each label is written with a count of 1.
    /// </summary>
    public static string Count(string action, int count, bool hasIcon, string alt) =>
        string.IsNullOrEmpty(alt) ? Count(action, count, hasIcon)
            : count > 1 ? $"{Times}{count.ToString(CultureInfo.InvariantCulture)}" : "";

    /// <summary>
    /// The asterisks marking an entry: one more than its index, and at least one.
    /// </summary>
    public static string Marker(int index) => new string('*', System.Math.Max(0, index) + 1);

    /// <summary>
    /// Whether a Polish name takes "ze" rather than "z" in front: it begins with s, z or one of
    /// their accented forms followed by another consonant.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex PolishZe = new(
        "^(?:sz|[sśzźż](?![hz]))[bcdfgjklmnpqrstvwxzćłńśźż]",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant |
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Null or empty never takes "ze". "szpada" matches through "sz" and a consonant, while "sh"
    /// and "sz" after a lone s or z are excluded by the lookahead.
    /// </summary>
    public static bool TakesPolishZe(string name) =>
        !string.IsNullOrEmpty(name) && PolishZe.IsMatch(name);
}
