namespace GI_Subtitles.Services.Games;

/// <summary>The screens a game's assist recognises, and the readers that read them.</summary>
public sealed class GameAssist
{
    public GameAssistCanvas Canvas { get; set; }
    public GameAssistChecked Checked { get; set; }
    public Dictionary<string, GameAssistScreen> Screens { get; set; }
    public Dictionary<string, GameAssistReader> Readers { get; set; }
}

/// <summary>The reference canvas that boxes are measured on, and how it scales.</summary>
public sealed class GameAssistCanvas
{
    /// <summary>
    /// How canvas boxes scale to the real surface: by the smaller ratio, by height, or by width.
    /// </summary>
    public const string ScaleMin = "min";
    public const string ScaleHeight = "height";
    public const string ScaleWidth = "width";

    public int Width { get; set; }
    public int Height { get; set; }
    public string Scale { get; set; }
}

/// <summary>Which game version and aspects the layout was checked against.</summary>
public sealed class GameAssistChecked
{
    public string Version { get; set; }
    public string[] Aspects { get; set; }
    public string Source { get; set; }
}

/// <summary>A box in canvas pixels, anchored to an edge.</summary>
public class GameAssistBox
{
    /// <summary>
    /// Coordinates are canvas pixels measured from the named edge and scaled by the canvas rule.
    /// </summary>
    public string Edge { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
}

/// <summary>A box that must match a template for a screen to be recognised.</summary>
public sealed class GameAssistAnchor : GameAssistBox
{
    public string Template { get; set; }
    /// <summary>
    /// The minimum template match score for this anchor to count.
    /// </summary>
    public double Threshold { get; set; }
}

/// <summary>One recognisable screen.</summary>
public sealed class GameAssistScreen
{
    public GameAssistAnchor[] Anchors { get; set; }
}

/// <summary>One reader: what it reads, where, and on which screen.</summary>
public sealed class GameAssistReader
{
    public const string KindFraction = "fraction";
    public const string KindCount = "count";
    public const string KindNames = "names";
    public const string KindPackText = "packText";
    public const string KindPanel = "panel";
    public const string LocateBox = "box";
    public const string LocateSearch = "search";
    public const string SpecStaminaScreen = "staminaScreen";
    /// <summary>
    /// Names a cap taken from the stamina budget, so the reader's maximum follows the manifest's
    /// Max.
    /// </summary>
    public const string CapStaminaMax = "stamina.max";

    public string Kind { get; set; }
    public string Locate { get; set; }
    public string Screen { get; set; }
    public GameAssistBox Box { get; set; }
    public string Spec { get; set; }
    public string Cap { get; set; }
    public string Vocabulary { get; set; }
}

/// <summary>Where the answer options sit, and how their ink is read.</summary>
public sealed class GameAnswers
{
    public GameAssistCanvas Canvas { get; set; }
    public GameAssistBox Box { get; set; }
    public string[] OptionRoles { get; set; }
    public GameAnswersInk Ink { get; set; }
    public int PillPad { get; set; }
    public GameAssistChecked Checked { get; set; }
}

/// <summary>The ink level and line height of the answer text.</summary>
public sealed class GameAnswersInk
{
    public int Level { get; set; }
    public int LineHeight { get; set; }
}
