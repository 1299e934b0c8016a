using GI_Subtitles.Services.Community;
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

    /// <summary>The loop's note on placing the area, and why it can't read it.</summary>
    public RegionAutoFillNote RegionNote => _loop.RegionNote;

    public AreaHold AreaHold => _loop.Hold;

    /// <summary>A pack download changed these files: the loaded game and language are loaded again, and a running translation goes on with them.</summary>
    public void OnPackDownloaded(string game, string lang)
    {
        if (!string.Equals(game, _game, StringComparison.OrdinalIgnoreCase)
            || TranslationLayerRegistry.LangOf(lang) != TranslationLayerRegistry.LangOf(_lang)) return;
        Matcher = null;
        _loop.Reload(LoadPack());
    }
}
