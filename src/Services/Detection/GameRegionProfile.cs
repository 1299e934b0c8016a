using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Detection;

/// <summary>
/// One game's identification rules, capture regions and tuning. Registered profiles come from
/// GameRegistry, and Get builds a fallback for any id that is not registered.
/// </summary>
public class GameRegionProfile
{
    public string GameId { get; set; }
    public string DisplayName { get; set; }

    /// Naming aliases. Informational metadata.
    public string[]? Aliases { get; set; }

    // Literal process names, matched exactly (an ".exe" suffix is ignored).
    public string[] ProcessNames { get; set; }

    /// <summary>
    /// Window titles identifying THIS game, ANY-of.
    /// </summary>
    public string[]? WindowTitles { get; set; }

    /// <summary>
    /// Whether <see cref="WindowTitles"/> also gates a matching PROCESS (see
    /// <see cref="GameProcessMatch"/>).
    /// </summary>
    public bool RequiresWindowTitle { get; set; }

    /// <summary>
    /// These are fractions of the captured area. The fallback box spans x 0.15–0.85 and y
    /// 0.75–0.95. On 1920×1080 that starts at 288,810 and measures 1344×216.
    /// </summary>
    public double DialogueXPct { get; set; }
    public double DialogueYPct { get; set; }
    public double DialogueWPct { get; set; }
    public double DialogueHPct { get; set; }

    /// <summary>
    /// Where the spoken text itself sits, as a fraction of the dialogue box.
    /// Absent = the whole box.
    /// </summary>
    public RegionFraction? DialogueText { get; set; }

    /// <summary>Where the answer-choice overlay sits.</summary>
    public double AnswerXPct { get; set; }
    /// <summary>
    /// With the fallback values, the answer overlay spans x 0.55–0.93 and y 0.38–0.68.
    /// </summary>
    public double AnswerYPct { get; set; }
    public double AnswerWPct { get; set; }
    public double AnswerHPct { get; set; }

    // Optional tuning knobs. Unset (null / false), a profile keeps the defaults.

    /// <summary>OCR cadence override. null = the default.</summary>
    public int? OcrIntervalMs { get; set; }

    /// <summary>
    /// Steady-state window: how many recent detections are looked back over.
    /// null = the default.
    /// </summary>
    public int? StabilityWindowFrames { get; set; }

    /// <summary>Frames a differing reading must hold before it replaces the
    /// current one. null = the default.</summary>
    public int? StableFramesChain { get; set; }

    /// <summary>Frames before an absent reading clears. null = the default.</summary>
    public int? StableFramesDefault { get; set; }

    /// <summary>Seconds after which OCR is forced. null = the default.</summary>
    public double? ForceOcrAfterSeconds { get; set; }

    /// <summary>Use the geometry classifier for the dialogue box.</summary>
    public bool UsesGeometryClassifier { get; set; }

    /// <summary>Strip a speaker-name decoration from the read text.</summary>
    public bool StripsSpeakerNameDecoration { get; set; }

    /// <summary>
    /// Whether this game draws several text rows in the dialogue box and the
    /// spoken line has to be picked out from the speaker's name.
    /// </summary>
    public bool UsesSpeakerRowClassifier { get; set; }

    /// <summary>
    /// Demand that a window's text look like dialogue before publishing it.
    /// </summary>
    public bool RequiresDialogueEvidence { get; set; }

    /// <summary>
    /// Filter OCR junk out of a reading.
    /// </summary>
    public bool FiltersOcrJunk { get; set; }

    /// <summary>
    /// Drop short rows at the side of the box.
    /// </summary>
    public bool DropsSideRows { get; set; }

    /// <summary>
    /// Refuse a reading rendered under a fading video.
    /// </summary>
    public bool RejectsFadedReads { get; set; }

    /// <summary>
    /// Unlike the nullable knobs above, these carry their defaults in initializers. The fallback
    /// profile from Get keeps them as well.
    /// </summary>
    public int SubtitlePadVertical { get; set; } = -140;

    public int CheckBlackSeconds { get; set; } = 30;

    public int CheckUnmatchedReads { get; set; } = 20;

    public int CheckQuietSeconds { get; set; } = 60;

    public static GameRegionProfile Get(string gameId)
    {
        var id = gameId?.Trim();
        // The id is trimmed for the lookup only. A null, empty or all-blank id skips the registry
        // entirely.
        var profile = string.IsNullOrEmpty(id) ? null : GameRegistry.Current.ProfileOf(id);
        if (profile != null) return profile;

        // The fallback lists no process names, so NameMatches never matches it and no process is
        // detected for an unknown game. The untrimmed id, or "Unknown" for null, becomes its id
        // and display name.
        return new GameRegionProfile
        {
            GameId = gameId ?? "Unknown",
            DisplayName = gameId ?? "Unknown",
            ProcessNames = [],
            WindowTitles = [],
            DialogueXPct = 0.15,
            DialogueYPct = 0.75,
            DialogueWPct = 0.70,
            DialogueHPct = 0.20,
            AnswerXPct = 0.55,
            AnswerYPct = 0.38,
            AnswerWPct = 0.38,
            AnswerHPct = 0.30
        };
    }

    /// <summary>
    /// Reads the "Game" setting, with "Genshin" used when the setting is unset.
    /// </summary>
    public static GameRegionProfile ForCurrentGame()
        => Get(GI_Subtitles.Core.Config.Config.Get<string>("Game", "Genshin"));

    /// <summary>Display name for any registered id, null-safe.</summary>
    public static string DisplayNameOf(string gameId)
    {
        // The lookup uses the id untrimmed. An unregistered id comes back as itself, and null or
        // empty stays as passed.
        var profile = string.IsNullOrEmpty(gameId) ? null : GameRegistry.Current.ProfileOf(gameId);
        return profile?.DisplayName ?? gameId;
    }

    /// <summary>The id of every game this build supports.</summary>
    public static System.Collections.Generic.IEnumerable<string> RegisteredGameIds
    {
        get
        {
            // As an iterator, this reads GameRegistry.Current when enumeration starts, not when
            // the property is read. Each enumeration therefore sees the registry as it is at that
            // moment.
            foreach (var profile in GameRegistry.Current.Profiles)
                yield return profile.GameId;
        }
    }

    /// <summary>Every game this build supports, as the data it came from.</summary>
    public static System.Collections.Generic.IReadOnlyList<GameRegionProfile> RegisteredProfiles
        => GameRegistry.Current.Profiles;
}
