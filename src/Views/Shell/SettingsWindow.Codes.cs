using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Codes;
using GI_Subtitles.Services.Games;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Views.Shell;

/// <summary>The dashboard's redeem codes card, fed by <see cref="App.Codes"/>.</summary>
public partial class SettingsWindow
{
    private const string CodesFoldedKey = "Codes.Folded";
    private readonly GameCodesCard _codesCard = new() { VerticalAlignment = VerticalAlignment.Top };
    /// <summary>Rebuilds the card when it changes on its own: an expiry, a countdown step, the list going stale.</summary>
    private readonly DispatcherTimer _codesTimer = new();
    private CodesSnapshot? _codesSnapshot;
    private string? _codesGame;

    private void AddCodesCard()
    {
        Dashboard.Children.Add(_codesCard);
        _codesCard.OpenUrl += OpenInBrowser;
        _codesCard.FoldChanged += folded => Config.Set(CodesFoldedKey, folded);
        _codesTimer.Tick += (_, _) => ShowCodes();
        App.Codes.ListRead += OnCodesRead;
        Closed += (_, _) => { App.Codes.ListRead -= OnCodesRead; _codesTimer.Stop(); };
        // The game is chosen on another page, so a change is seen when the dashboard comes back into view.
        Rail.SelectionChanged += (_, e) =>
        {
            if (e.Source == Rail && (Rail.SelectedItem as TabItem)?.Tag as string == SettingsNavigation.Home)
                CheckCodesGame();
        };
        CheckCodesGame();
    }

    /// <summary>Raised on a worker thread.</summary>
    private void OnCodesRead(CodesSnapshot snapshot) => Dispatcher.BeginInvoke(() =>
    {
        _codesSnapshot = snapshot;
        ShowCodes();
    });

    private void CheckCodesGame()
    {
        var game = SelectedGame()?.Id;
        if (game == _codesGame) return;
        _codesGame = game;
        ShowCodes();
        App.Codes.RequestRefresh();
    }

    private static GameManifest? SelectedGame() => GameRegistry.Current.Find(Config.Get<string>("Game", "Genshin"));

    private void ShowCodes()
    {
        _codesTimer.Stop();
        var game = SelectedGame()!;
        var (list, readAt) = (_codesSnapshot?.List, _codesSnapshot?.ReadAt);
        var now = DateTimeOffset.UtcNow;
        var staleAfter = App.Codes.Schedule.StaleAfter;
        var view = CodesCardModel.Build(game, list, readAt, now, staleAfter, UiLanguage.Current, null,
            words: GameCodesCard.DateWords(CodesText));
        _codesCard.Apply(view, Config.Get(CodesFoldedKey, false), CodesText, CultureInfo.CurrentUICulture);
        if (CodesCardModel.NextChangeAt(game, list, readAt, now, staleAfter) is { } at)
        {
            _codesTimer.Interval = CodesCardModel.WaitUntil(at, now);
            _codesTimer.Start();
        }
    }

    private string CodesText(string key, string fallback) => TryFindResource(key) as string ?? fallback;

    /// <summary>Opens a link in the browser, or a folder in Explorer; a failure is logged.</summary>
    internal static void OpenInBrowser(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not open {url}: {ex.Message}");
        }
    }
}
