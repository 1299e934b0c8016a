using System.Globalization;
using System.Windows.Controls;
using System.Windows.Threading;
using GI_Subtitles.Services.Assist;
using GI_Subtitles.Services.Stamina;
using static GI_Subtitles.Views.Shell.PageParts;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// The dashboard's Assist card: the stamina card (<see cref="StaminaCardModel"/>), then the game's
/// readers and what they keep (<see cref="AssistCardModel"/>), and deleting it all (<see cref="AssistData"/>).
/// </summary>
public partial class SettingsWindow
{
    private readonly StaminaCard _staminaCard = new();
    private readonly StackPanel _assistCard = new();
    private readonly DispatcherTimer _assistTimer = new() { Interval = StaminaCardModel.RefreshEvery };
    /// <summary>Set when the last delete left something behind.</summary>
    private bool _assistHeld;

    private void AddAssistCard()
    {
        Dashboard.Children.Add(_staminaCard);
        Dashboard.Children.Add(_assistCard);
        _staminaCard.OpenUrl += OpenInBrowser;
        _staminaCard.ReadChanged += on => SetReader(AssistSettings.StaminaReader, on);
        _staminaCard.NoticeChanged += on => StaminaSettings.Notice = on;
        _assistTimer.Tick += (_, _) => ShowAssist();
        // A reading comes in through the store (its stamina already saved); a switch or a forget through the settings.
        Action<string> read = _ => Dispatcher.BeginInvoke(ShowAssist);
        Action changed = () => Dispatcher.BeginInvoke(ShowAssist);
        AssistStore.Default.Changed += read;
        StaminaSettings.Changed += changed;
        Closed += (_, _) => { _assistTimer.Stop(); AssistStore.Default.Changed -= read; StaminaSettings.Changed -= changed; };
        // The game is chosen on another page, so a change is seen when the dashboard comes back into view.
        Rail.SelectionChanged += (_, e) =>
        {
            if (e.Source == Rail && (Rail.SelectedItem as TabItem)?.Tag as string == SettingsNavigation.Home)
                ShowAssist();
        };
        ShowAssist();
        _assistTimer.Start();
    }

    private void SetReader(string readerId, bool on)
    {
        // Turning stamina off forgets its reading, so it is earned again once turned back on.
        if (!on && readerId == AssistSettings.StaminaReader) StaminaSettings.Forget(DashGame().Id);
        AssistSettings.SetOn(readerId, on);
    }

    private void ShowAssist()
    {
        var game = DashGame();
        var culture = CultureInfo.CurrentUICulture;
        _staminaCard.Apply(StaminaCardModel.Build(game, StaminaSettings.Enabled, StaminaSettings.Notice, StaminaSettings.NoticeLead,
            StaminaSettings.LoadReading(game.Id), StaminaSettings.LoadSeen(game.Id), DateTimeOffset.Now, UiLanguage.Current, Res, culture));

        var card = AssistCardModel.Build(game, AssistSettings.IsOn, AssistStore.Default.Readings(game.GameId), Res, culture);
        _assistCard.Children.Clear();
        _assistCard.Children.Add(Heading(Res("Assist_Card_Title")));
        if (card.NothingToRead is { } nothing) _assistCard.Children.Add(Para(nothing, muted: true));
        foreach (var row in card.Readers)
        {
            var toggle = Toggle("", row.On, on => SetReader(row.ReaderId, on));
            ((TextBlock)toggle.Content).Text = row.Title;
            _assistCard.Children.Add(toggle);
            _assistCard.Children.Add(Para(row.Sentence, muted: true));
        }
        foreach (var line in card.ReadLines) _assistCard.Children.Add(Para(line));
        _assistCard.Children.Add(Row(Act(Res("Assist_Delete"), () =>
        {
            _assistHeld = !AssistData.DeleteEverything(game);
            ShowAssist();
        })));
        if (_assistHeld) _assistCard.Children.Add(Para(Res("Assist_Delete_Held"), muted: true));
    }
}
