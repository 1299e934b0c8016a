using System.Windows;
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Today;
using GI_Subtitles.Themes;
using GI_Subtitles.Views;
using GI_Subtitles.Views.Shell;
using static GI_Subtitles.Common.Logger;
using Rectangle = System.Drawing.Rectangle;

namespace GI_Subtitles;

/// <summary>
/// The today card: once a day when the game has settled in front (<see cref="FarmCardTrigger"/>, ticked by the
/// game watch), and on demand from the settings window's farm and today blocks.
/// </summary>
public partial class MainWindow
{
    private readonly FarmCardTrigger _todayTrigger = new();
    /// <summary>The day a pass was started for in this run, so a pass that found nothing worth showing isn't redone every second.</summary>
    private string? _todayAsked;
    private FarmCardWindow? _todayCard;

    /// <summary>One tick of the game watch: the card comes once the game has been in front for the settle time.</summary>
    private void WatchToday(bool gameInFront)
    {
        var game = TodayCardSettings.ActiveGame();
        var key = TodayCardSettings.DayKey(game, DateTimeOffset.Now, TodayCardSettings.ServerId);
        var last = TodayCardSettings.LastShownDay(game);
        var watch = FarmCardTrigger.ShouldWatch(FarmCardSettings.Enabled, TodayCardSettings.HasCard(game), last, key) && _todayAsked != key;
        if (!_todayTrigger.Tick(watch, gameInFront, last, key, DateTime.UtcNow)) return;
        _todayAsked = key;
        _ = ShowTodayCardAsync(onDemand: false);
    }

    /// <summary>
    /// Builds the selected game's card off the UI thread and shows it, built again if the game, server, UID or
    /// day changed meanwhile. Unasked it shows only a card worth showing and writes the day; on demand any card.
    /// </summary>
    public async Task ShowTodayCardAsync(bool onDemand)
    {
        if (TodayCardSettings.ActiveGame() is not { } game) return;
        var lang = UiLanguage.Current;
        try
        {
            await TodayCardLoader.PrepareAndShowAsync(
                TodayCardRequest.Capture(game, DateTimeOffset.Now),
                r => Task.Run(() => PrepareTodayAsync(r, lang)),
                r => r.StillCurrent(TodayCardSettings.ActiveGame(), TodayCardSettings.ServerId, FarmCardSettings.Uid, DateTimeOffset.Now),
                () => TodayCardRequest.Capture(TodayCardSettings.ActiveGame() ?? game, DateTimeOffset.Now),
                rebuilds: 1,
                (r, model) => ShowToday(r, model, lang, onDemand));
        }
        catch (Exception ex)
        {
            Log.Warn("Today card: not shown: " + ex.Message);
        }
    }

    /// <summary>The card's model with its pictures; those not cached within 4 s show without one.</summary>
    private static async Task<TodayCardModel?> PrepareTodayAsync(TodayCardRequest request, string lang)
    {
        var model = await TodayCardLoader.BuildAsync(request, lang, TodayCardSources.Live);
        if (model?.Farm is not { } farm) return model;
        var cache = CharacterImageCache.ForGame(FarmCardSettings.GameId);
        var missing = farm.IconUrls().Where(u => cache.CachedPathOrNull(u) == null).Select(u => cache.GetAsync(u)).ToList();
        if (missing.Count > 0) await Task.WhenAny(Task.WhenAll(missing), Task.Delay(TimeSpan.FromSeconds(4)));
        foreach (var book in farm.Books) book.IconPath = cache.CachedPathOrNull(book.IconUrl);
        foreach (var row in farm.Rows)
        {
            row.IconPath = cache.CachedPathOrNull(row.IconUrl);
            foreach (var step in row.Steps) step.IconPath = cache.CachedPathOrNull(step.IconUrl);
        }
        return model;
    }

    private void ShowToday(TodayCardRequest request, TodayCardModel? model, string lang, bool onDemand)
    {
        // Unasked, a card with nothing worth showing is recorded as "asked, nothing to show".
        if (!onDemand) TodayCardSettings.SetLastShownDay(request.Game, model?.WorthShowing == true ? request.DayKey : null);
        if (model is null || !(onDemand ? model.HasSections : model.WorthShowing)) return;
        _todayCard?.CloseNow();
        // On the game's monitor, off the subtitle card.
        var at = GameWindowDetector.FindGameWindow(_profile) is { } w ? new Rectangle(w.GameX, w.GameY, w.GameW, w.GameH) : Rectangle.Empty;
        var screen = at.IsEmpty ? System.Windows.Forms.Screen.PrimaryScreen! : System.Windows.Forms.Screen.FromRectangle(at);
        var vm = new TodayCardViewModel(model, lang, (key, fallback) => TryFindResource(key) as string ?? fallback);
        var card = new FarmCardWindow(vm, screen.WorkingArea, OwnAreas().Select(a => new Rect(a.X, a.Y, a.Width, a.Height)).ToList(),
            ThemeService.IsDark) { ShowActivated = false };
        card.View.DontShowRequested += (_, _) =>
        {
            FarmCardSettings.Enabled = false;
            card.BeginFadeClose();
        };
        card.View.AddUidRequested += (_, _) =>
        {
            (Application.Current as App)?.OpenSettings(SettingsNavigation.Characters);
            Application.Current.Windows.OfType<SettingsWindow>().FirstOrDefault()?.OpenFarmUid();
        };
        card.View.FullListRequested += (_, _) => SettingsWindow.OpenInBrowser(vm.FullListUrl);
        card.View.LinkRequested += SettingsWindow.OpenInBrowser;
        card.Closed += (_, _) => { if (_todayCard == card) _todayCard = null; };
        _todayCard = card;
        card.Show();
    }
}
