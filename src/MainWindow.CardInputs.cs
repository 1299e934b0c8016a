using GI_Subtitles.Services.Detection;
using GI_Subtitles.Views.Shell;

namespace GI_Subtitles;

/// <summary>What the dashboard's start card reads of the translation loop and asks of it.</summary>
public partial class MainWindow
{
    /// <summary>The player's own start: the automatic start's gates don't hold it.</summary>
    public void StartTranslation()
    {
        _loop.Start();
        _autoStart.OnUserStarted();
    }

    /// <summary>What the running session saw, for the session check.</summary>
    public SessionEvidence SessionEvidence => _loop.Evidence;

    /// <summary>How far the text reader got starting, and whether it reads on the CPU.</summary>
    public ReaderState Reader => _loop.Reader;

    public bool ReaderOnCpu => _loop.Engine?.ExecutionProvider == "CPU";

    public void RetryReader() => _loop.RetryReader();

    /// <summary>The game whose translation is loaded; null before one is.</summary>
    public string? LoadedGame => Matcher is null ? null : _game;

    /// <summary>True while the loaded translation's index is being built.</summary>
    public bool IndexBuilding => Matcher is null;

    /// <summary>Nothing in the loop holds a note on placing the area yet, nor holds its reading.</summary>
    public RegionAutoFillNote RegionNote => RegionAutoFillNote.None;

    public AreaHold AreaHold => AreaHold.None;
}
