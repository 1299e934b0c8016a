using GI_Subtitles.Core.Config;

namespace GI_Subtitles.Services.Notices.WhatsNew;

/// <summary>
/// What "New in Kaption" remembers, in the config - so what was already
/// answered is not asked again.
/// </summary>
/// <remarks>
/// A config that has none of it reads as: the feature is on, nothing has been seen.
/// </remarks>
public sealed class ConfigWhatsNewMemory : IWhatsNewMemory
{
    public const string EnabledKey = "WhatsNew.Enabled";
    public const string SeenThroughKey = "WhatsNew.SeenThrough";
    public const string AnswersKey = "WhatsNew.Answers";
    public const string TrayToldKey = "WhatsNew.TrayTold";

    /// <summary>
    /// One entry per answered question, oldest dropped first. Five hundred at most.
    /// </summary>
    public const int Cap = 500;

    /// <summary>The shipped place - there is one memory, so every reader asks the same config.</summary>
    public static ConfigWhatsNewMemory Default { get; } = new();

    /// <summary>Raised when <see cref="Enabled"/> changes.</summary>
    public static event Action? EnabledChanged;

    public bool Enabled
    {
        get => Config.Get(EnabledKey, true);
        set
        {
            // The value is written even when it equals the default, so that a missing key becomes
            // explicit. The event is raised only on a write.
            if (Config.Get(EnabledKey, true) == value && Config.Has(EnabledKey))
                return;

            Config.Set(EnabledKey, value);
            EnabledChanged?.Invoke();
        }
    }

    public Version? SeenThrough
    {
        get => ParseVersion(Config.Get<string?>(SeenThroughKey, null));
        set
        {
            // Setting null is ignored, so these values can be raised or changed but never cleared.
            if (value is not null)
                Config.Set(SeenThroughKey, value.ToString());
        }
    }

    public Version? TrayTold
    {
        get => ParseVersion(Config.Get<string?>(TrayToldKey, null));
        set
        {
            if (value is not null)
                Config.Set(TrayToldKey, value.ToString());
        }
    }

    /// <summary>What was answered, and not another question.</summary>
    public WhatsNewAnswer? AnswerOf(string feature)
        => Find(Config.Get<string[]?>(AnswersKey, null), feature);

    public void Answer(string feature, WhatsNewAnswer answer)
    {
        if (string.IsNullOrWhiteSpace(feature))
            return;

        // The whole list is read and rewritten on every answer. With drops the earlier line for
        // this feature and appends the new one last.
        Config.Set(AnswersKey, With(Config.Get<string[]?>(AnswersKey, null), feature, answer));
    }

    /// <summary>The last answer stored for a feature, or none - a line that is not one is not an answer.</summary>
    public static WhatsNewAnswer? Find(IEnumerable<string> answers, string feature)
    {
        if (string.IsNullOrWhiteSpace(feature))
            return null;

        WhatsNewAnswer? found = null;
        foreach (var line in answers ?? [])
        {
            // A line with a second '=' splits into three parts and is ignored, so a feature name
            // must not contain '='.
            var parts = (line ?? "").Split('=');
            if (parts.Length != 2 || !string.Equals(parts[0], feature, StringComparison.Ordinal))
                continue;

            // The last valid line for a feature wins. Because With keeps one line per feature,
            // that is normally the only one.
            found = parts[1] switch
            {
                "on" => WhatsNewAnswer.On,
                "later" => WhatsNewAnswer.Later,
                "never" => WhatsNewAnswer.Never,
                // An answer this build does not know is not an answer: the
                // one before it stands.
                _ => found
            };
        }

        return found;
    }

    /// <summary>
    /// The answers with this one in place, the oldest dropped when there are
    /// more than <see cref="Cap"/>. One line per feature - the old one goes, so
    /// what comes back is not two answers.
    /// </summary>
    public static string[] With(IEnumerable<string> answers, string feature, WhatsNewAnswer answer)
    {
        // Any value outside On and Later is stored as "never".
        var word = answer switch
        {
            WhatsNewAnswer.On => "on",
            WhatsNewAnswer.Later => "later",
            _ => "never",
        };

        // Because the new line is appended last, dropping from the front removes the oldest. For
        // example, 501 lines keep the last 500, and the new answer is always kept. Empty lines are
        // removed, but null lines would make StartsWith throw.
        var kept = (answers ?? [])
            .Where(x => !string.IsNullOrEmpty(x) && !x.StartsWith(feature + "=", StringComparison.Ordinal))
            .Append(feature + "=" + word)
            .ToList();

        return (kept.Count > Cap ? kept.Skip(kept.Count - Cap) : kept).ToArray();
    }

    /// <summary>A.B.C.D out of the config, and what is not one is not there.</summary>
    public static Version? ParseVersion(string? text)
        => Version.TryParse(text?.Trim(), out var v) ? v : null;
}
