using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Capture;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Hints;
using GI_Subtitles.Services.Notices;
using GI_Subtitles.Services.Notices.WhatsNew;
using GI_Subtitles.Services.Stamina;
using GI_Subtitles.Services.Startup;
using GI_Subtitles.Services.Today;
using static GI_Subtitles.Views.Shell.PageParts;

namespace GI_Subtitles.Views.Shell;

/// <summary>The dashboard's "New in Kaption" card: the catalogue's entries this account hasn't seen or answered.</summary>
public partial class SettingsWindow
{
    private readonly StackPanel _newsCard = new();
    /// <summary>The rows the card opened with, less those closed; those done keep their done text.</summary>
    private List<WhatsNewEntry> _news = [];
    private readonly HashSet<WhatsNewEntry> _newsDone = [];

    private void AddNewsCard()
    {
        Dashboard.Children.Add(_newsCard);
        _news = News(ConfigWhatsNewMemory.Default, SelectedGame(), newOnly: false);
        if (_news.Count == 0) return;
        ShowNews();
        // Shown in the window, the news is told: the tray has nothing to add.
        ConfigWhatsNewMemory.Default.SeenThrough = WhatsNewCatalog.Default.Level;
    }

    /// <summary>Builds the card's rows; again when the UI language changes.</summary>
    private void ShowNews()
    {
        _newsCard.Children.Clear();
        if (_news.Count == 0) return;
        _newsCard.Children.Add(Heading(Res("News_Title")));
        foreach (var entry in _news) AddNewsRow(entry);
    }

    /// <summary>A question answers on, later or never; a note with an action has its one button.</summary>
    private void AddNewsRow(WhatsNewEntry entry)
    {
        var text = entry.Text(UiLanguage.Current.StartsWith("pl", StringComparison.OrdinalIgnoreCase))!;
        var body = Para(text.Body, muted: true);
        var buttons = Row();
        var row = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var part in new UIElement[] { Para(text.Title), body, buttons })
            row.Children.Add(part);
        _newsCard.Children.Add(row);

        void Done()
        {
            _newsDone.Add(entry);
            buttons.Children.Clear();
            if (text.Done is { } done) body.Text = done;
        }
        void Gone()
        {
            _news.Remove(entry);
            _newsCard.Children.Remove(row);
            // Only the heading left: the card goes with it.
            if (_newsCard.Children.Count == 1) _newsCard.Children.Clear();
        }
        if (entry.Kind == WhatsNewKind.Ask)
        {
            buttons.Children.Add(Act(text.Action ?? Res("News_On"), () => { Answer(entry, WhatsNewAnswer.On); Done(); }, gradient: true));
            buttons.Children.Add(Act(Res("News_Later"), () => { Answer(entry, WhatsNewAnswer.Later); Gone(); }));
            buttons.Children.Add(Act(Res("News_Never"), () => { Answer(entry, WhatsNewAnswer.Never); Gone(); }));
        }
        else if (text.Action is { } label)
            buttons.Children.Add(Act(label, () => { DoNewsAction(entry.Action); Done(); }));
        if (_newsDone.Contains(entry)) Done();
    }

    /// <summary>The answer is remembered; "on" switches the feature on and does the entry's action.</summary>
    private void Answer(WhatsNewEntry entry, WhatsNewAnswer answer)
    {
        ConfigWhatsNewMemory.Default.Answer(entry.Feature!, answer);
        if (answer != WhatsNewAnswer.On) return;
        Feature(entry.Feature).TurnOn();
        DoNewsAction(entry.Action);
    }

    private void DoNewsAction(string? action)
    {
        if (action != WhatsNewActions.TodayCard) return;
        DayNoticeSettings.Enabled = true;
        ShowPage(SettingsNavigation.Home);
    }

    /// <summary>
    /// What the card lists for a game: entries newer than what was seen, and questions about a feature that is off
    /// and not answered "on" or "never" (answered "later", they are asked again). <paramref name="newOnly"/> keeps
    /// only the new ones: what the start and the tray tell of.
    /// </summary>
    internal static List<WhatsNewEntry> News(IWhatsNewMemory memory, GameManifest? game, bool newOnly)
    {
        if (!memory.Enabled) return [];
        bool Applies(WhatsNewEntry e) =>
            (e.Games.Count == 0 || e.Games.Contains(game?.Id ?? "", StringComparer.OrdinalIgnoreCase))
            && e.Requires switch
            {
                null => true,
                WhatsNewRequirements.StaminaScreen => StaminaCardModel.Supports(game),
                WhatsNewRequirements.TodayCard => TodayCardSettings.HasCard(game),
                _ => false,
            };
        bool Open(WhatsNewEntry e)
        {
            var isNew = e.Since > memory.SeenThrough;
            if (e.Kind == WhatsNewKind.Info) return isNew;
            var answer = memory.AnswerOf(e.Feature!);
            return answer is not (WhatsNewAnswer.On or WhatsNewAnswer.Never) && !Feature(e.Feature).IsOn()
                && (isNew || !newOnly && answer == WhatsNewAnswer.Later);
        }
        return WhatsNewCatalog.Default.Entries.Where(e => Applies(e) && Open(e)).ToList();
    }

    /// <summary>Whether a feature the catalogue asks about is on, and switching it on as its own page does.</summary>
    private static (Func<bool> IsOn, Action TurnOn) Feature(string? feature) => feature switch
    {
        WhatsNewFeatures.StaminaNotice => (() => StaminaSettings.Enabled && StaminaSettings.Notice,
            () => { StaminaSettings.Enabled = true; StaminaSettings.Notice = true; }),
        WhatsNewFeatures.StartWithWindows => (() => Config.Get(WindowsStartup.SettingKey, false),
            () => { Config.Set(WindowsStartup.SettingKey, true); WindowsStartup.ApplySetting(true); }),
        WhatsNewFeatures.ShowInRecordings => (() => CaptureVisibility.ShowInRecordings, () =>
        {
            Config.Set(CaptureVisibility.ShowInRecordingsKey, true);
            if (Overlay is { } overlay) MainWindow.TryIncludeInCapture(new WindowInteropHelper(overlay).Handle);
        }),
        WhatsNewFeatures.DayNotice => (() => DayNoticeSettings.Enabled, () => DayNoticeSettings.Enabled = true),
        WhatsNewFeatures.InGameHints => (() => HintSettings.Enabled, () => HintSettings.Enabled = true),
        _ => (() => false, () => { }),
    };
}
