using GI_Subtitles.Services.Community;
using GI_Subtitles.Views;

namespace GI_Subtitles;

/// <summary>
/// Fix this line (the 9007 shortcut): the line last put on screen opens in <see cref="SuggestFixWindow"/>
/// over the same layers the loop resolves with, so a saved fix shows from the line's next showing on.
/// </summary>
public partial class MainWindow
{
    private SuggestFixWindow? _fix;

    /// <summary>Opens the window for the last shown line, or brings back the one still open; nothing before a line was shown.</summary>
    public void FixLastLine()
    {
        if (_fix != null)
        {
            _fix.Activate();
            return;
        }
        if (!LastShown.TryGet(out var line)) return;
        var window = _fix = new SuggestFixWindow(line, TranslationLayerRegistry.For(line.Game, line.Lang),
            SuggestionSubmitter.Shared, GetForegroundWindow());
        window.Closed += (_, _) => _fix = null;
        window.Show();
    }

    /// <summary>The loop showed a line: a newer one than the window's closes it while the player hasn't touched it.</summary>
    internal void CloseFixForNewerLine()
    {
        if (_fix is { } open && LastShown.TryGet(out var line) && line.At != open.Line.At && open.IsUntouched)
            open.CloseForNewerLine();
    }

    /// <summary>
    /// At start-up: queued suggestions are sent and the community fixes of the loop's game and language
    /// fetched, both behind the licence; cancelled when the overlay closes with the program.
    /// </summary>
    internal void SyncCommunity()
    {
        var shutdown = new CancellationTokenSource();
        Closed += (_, _) => shutdown.Cancel();
        var layers = _loop.Layers;
        _ = CommunitySync.SyncAsync(App.LicenseService.CurrentActivation?.DeviceSessionJwt, layers.Game, layers.Lang, shutdown.Token);
    }
}
