using System.Windows;
using System.Windows.Controls;
using GI_Subtitles.Services.Today;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Views.Shell;

/// <summary>The dashboard's today block, and the today card on demand from it and from the farm block.</summary>
public partial class SettingsWindow
{
    private readonly TodayBlock _todayBlock = new() { Visibility = Visibility.Collapsed };
    /// <summary>Counts the block's builds, so a slow one never overwrites a newer one.</summary>
    private int _todayBuild;

    private void AddToday()
    {
        Dashboard.Children.Add(_todayBlock);
        OnShowFarmCard = () => _ = Overlay?.ShowTodayCardAsync(onDemand: true);
        _todayBlock.ShowCardRequested += () => OnShowFarmCard?.Invoke();
        _todayBlock.OpenUrl += OpenInBrowser;
        _todayBlock.ServerChanged += id =>
        {
            if (TodayCardSettings.SetServer(id)) ShowToday();
        };
        Rail.SelectionChanged += (_, e) =>
        {
            if (e.Source == Rail && (Rail.SelectedItem as TabItem)?.Tag as string == SettingsNavigation.Home)
                ShowToday();
        };
        ShowToday();
    }

    /// <summary>The selected game's block, from the same sources as the card.</summary>
    private async void ShowToday()
    {
        var build = ++_todayBuild;
        var game = TodayCardSettings.ActiveGame();
        TodayCardModel? model = null;
        try
        {
            if (TodayCardSettings.HasCard(game))
                model = await TodayCardLoader.BuildAsync(TodayCardRequest.Capture(game!, DateTimeOffset.Now), UiLanguage.Current, TodayCardSources.Live);
        }
        catch (Exception ex)
        {
            Log.Warn("Today block: not built: " + ex.Message);
        }
        if (build != _todayBuild) return;
        var vm = model is null ? null : new TodayCardViewModel(model, UiLanguage.Current, Res);
        _todayBlock.Apply(vm!, ResF("TodayCard_Eyebrow_Format", game?.Name));
        _todayBlock.SetServers(TodayCardSettings.Servers(game, Res), TodayCardSettings.ServerId);
    }

    /// <summary>The card's "Add UID": the farm block's settings on the characters page, the cursor in the UID box.</summary>
    public void OpenFarmUid() =>
        Page(SettingsNavigation.Characters).Children.OfType<CharactersPage>().FirstOrDefault()?.FarmBlock.OpenSettings(focusUid: true);
}
