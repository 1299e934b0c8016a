namespace GI_Subtitles.Services.Games;

/// <summary>Where the game's dialogue, answers and readable screens sit, and how they are read.</summary>
public sealed class GameDesktop
{
    /// <summary>
    /// Names for how the upstream text map is mirrored; the manifest's value is compared against
    /// these strings.
    /// </summary>
    public const string Passthrough = "passthrough";
    public const string MirrorGenshin = "textmap-mirror-genshin";
    public const string MirrorStarRail = "textmap-mirror-starrail";
    public const string MirrorNone = "none";

    /// <summary>The player-name tokens used when the manifest names none.</summary>
    public static readonly string[] DefaultPlayerNameTokens = { "Traveler", "traveler" };

    /// <summary>Where the dialogue sits.</summary>
    public GameDialogueRect Dialogue { get; set; }
    /// <summary>Where the answer rows sit.</summary>
    public GameRect Answer { get; set; }
    /// <summary>
    /// Each part below is optional; a null part keeps the client's defaults.
    /// </summary>
    public GamePacing Pacing { get; set; }
    public GameVision Vision { get; set; }
    public GameSessionCheck SessionCheck { get; set; }
    public string DialogueContext { get; set; }
    public string UpstreamTextMap { get; set; }
    public bool DisplayModeTip { get; set; }
    public string[] PlayerNameTokens { get; set; }
    public GameStaminaScreen StaminaScreen { get; set; }
    public GameAssist Assist { get; set; }
    public GameAnswers Answers { get; set; }
}

/// <summary>A rectangle as fractions (0..1) of the surface it describes.</summary>
public class GameRect
{
    /// <summary>Left edge, as a fraction of the surface width (0 = left edge).</summary>
    public double X { get; set; }
    /// <summary>Top edge, as a fraction of the surface height (0 = top edge).</summary>
    public double Y { get; set; }
    /// <summary>Width, as a fraction of the surface width.</summary>
    public double W { get; set; }
    /// <summary>Height, as a fraction of the surface height.</summary>
    public double H { get; set; }
}

/// <summary>
/// A dialogue rectangle, plus optionally the sub-rectangle of it that holds the words.
/// </summary>
public sealed class GameDialogueRect : GameRect
{
    /// <summary>Where the words are; null when the words fill the whole rectangle.</summary>
    public GameRect Text { get; set; }
}

/// <summary>A game's cadence overrides; a null value keeps the default.</summary>
public sealed class GamePacing
{
    /// <summary>Idle tick in ms.</summary>
    public int? OcrIntervalMs { get; set; }

    /// <summary>Stability window in frames.</summary>
    public int? StabilityWindowFrames { get; set; }

    /// <summary>Stability window in frames for chained reads.</summary>
    public int? StableFramesChain { get; set; }
    /// <summary>Default stability window in frames.</summary>
    public int? StableFramesDefault { get; set; }

    /// <summary>Seconds after which an OCR read is forced.</summary>
    public double? ForceOcrAfterSeconds { get; set; }
}

/// <summary>Which frames are dialogue-shaped, and how to tell; a null value means the field is unclaimed.</summary>
public sealed class GameVision
{
    /// <summary>The known classifier names.</summary>
    public const string Accent = "accent";
    /// <summary>
    /// The classifier name must be one of these exact strings.
    /// </summary>
    public const string Geometry = "geometry";
    public const string SpeakerRow = "speaker-row";

    /// <summary>
    /// How the game tells dialogue apart; one of <see cref="Accent"/>, <see cref="Geometry"/> or
    /// <see cref="SpeakerRow"/>.
    /// </summary>
    public string Classifier { get; set; }

    /// <summary>Whether decoration around the speaker name is stripped.</summary>
    public bool? StripsSpeakerNameDecoration { get; set; }

    /// <summary>Vertical padding for the subtitle scan window.</summary>
    public int? SubtitlePadVertical { get; set; }

    /// <summary>
    /// Null leaves the filter at the client's default, as with every nullable flag here.
    /// </summary>
    public bool? OcrJunkFilter { get; set; }

    public bool? SideRowFilter { get; set; }

    public bool? DialogueEvidence { get; set; }

    public bool? FadedReadFilter { get; set; }
}

/// <summary>A game's own thresholds for the end-of-session check; a null value keeps the default.</summary>
public sealed class GameSessionCheck
{
    /// <summary>Seconds without a capture frame.</summary>
    public int? BlackSeconds { get; set; }

    /// <summary>Reads that never matched.</summary>
    public int? UnmatchedReads { get; set; }

    /// <summary>Seconds without a near-line read.</summary>
    public int? QuietSeconds { get; set; }
}

/// <summary>The game's stamina budget: a pool, plus an optional hold and a second pool.</summary>
public sealed class GameStamina : GameStaminaPool
{
    /// <summary>The number of units to keep free; null when the budget is spendable to the cap.</summary>
    public int? Hold { get; set; }

    /// <summary>A second budget read off the same screen, when the game has one.</summary>
    public GameStaminaPool Reserve { get; set; }
}

/// <summary>A budget's name, cap and regen.</summary>
public class GameStaminaPool
{
    /// <summary>The name of the unit.</summary>
    public string Name { get; set; }

    /// <summary>The stamina cap.</summary>
    public int Max { get; set; }

    /// <summary>Seconds to regenerate one unit.</summary>
    public int RegenSeconds { get; set; }
}

/// <summary>
/// Where a game shows its stamina number on screen, and how to read it.
/// </summary>
public sealed class GameStaminaScreen
{
    /// <summary>The icon beside the number.</summary>
    public string Icon { get; set; }

    /// <summary>Where the icon is searched for.</summary>
    public GameRect Search { get; set; }
    /// <summary>Scale factors the icon is tried at.</summary>
    public double[] Scales { get; set; }

    /// <summary>The minimum score for an icon match.</summary>
    public double MinIconScore { get; set; }

    /// <summary>The digit layout.</summary>
    public GameStaminaDigits Digits { get; set; }
    /// <summary>The minimum score for a digit match.</summary>
    public double MinTextScore { get; set; }

    /// <summary>The sampling bucket in seconds.</summary>
    public int SampleSeconds { get; set; }
    /// <summary>Same-valued views that confirm a read before it is shown.</summary>
    public int Confirmations { get; set; }

    /// <summary>Confirmations for a rising number.</summary>
    public int RefillConfirmations { get; set; }
}

/// <summary>
/// One game's stamina digit layout.
/// </summary>
public sealed class GameStaminaDigits
{
    /// <summary>Digit width.</summary>
    public double Width { get; set; }

    /// <summary>Maximum start position.</summary>
    public double MaxStart { get; set; }

    /// <summary>Ink level.</summary>
    public double InkLevel { get; set; }

    /// <summary>Maximum gap between digits.</summary>
    public double MaxGap { get; set; }

}
