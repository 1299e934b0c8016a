using System.Windows.Threading;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Guess;
using GI_Subtitles.Services.Network;
using GI_Subtitles.Services.Notices;
using GI_Subtitles.Services.Notices.WhatsNew;
using GI_Subtitles.Services.Stamina;
using GI_Subtitles.Services.Today;
using GI_Subtitles.Views.Shell;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles;

/// <summary>
/// The notices by the clock: each asks <see cref="NoticeGate"/> first and shows as a tray balloon, and what was
/// told to wait is asked again on the day notice's retry beat. At start <see cref="StartNoticePlanner"/> picks the
/// news card, the news balloon or the day notice.
/// </summary>
public partial class App
{
    /// <summary>The day each kind last showed, under this prefix and the kind's name: each kind once a day.</summary>
    private const string KindShownKeyPrefix = "Notices.Shown.";

    private const string StoryPageFormat = NewStoryText.SiteOrigin + "{0}";

    private readonly DispatcherTimer _noticeTimer = new();
    private readonly GuessNoticeDelivery _guess = new();
    private GuessStandingPoller? _guessPoller;
    /// <summary>The day the start was spent on the news: the day notice's rule holds it back that day.</summary>
    private string? _startSpentOn;
    private bool _newsTrayDue, _dayNoticeBusy;

    /// <summary>
    /// Shows a notice of <paramref name="kind"/> as a balloon when <see cref="NoticeGate"/> lets it; clicking it opens
    /// <paramref name="target"/>: a settings page id (<see cref="SettingsNavigation"/>), an https link, or null for
    /// nothing. Callable from any thread. The gate's answer comes back: one that says wait
    /// (<see cref="NoticeGate.IsWait"/>) is asked again later; a notice no longer wanted calls
    /// <see cref="NoticeGate.Withdraw"/>.
    /// </summary>
    public static NoticeGateResult ShowNotice(NoticeKind kind, string title, string text, string? target, bool kindEnabled = true)
    {
        if (Current is not App app) return NoticeGateResult.Disabled;
        if (!app.Dispatcher.CheckAccess()) return app.Dispatcher.Invoke(() => ShowNotice(kind, title, text, target, kindEnabled));
        var answer = app.AskGate(kind, kindEnabled);
        if (answer == NoticeGateResult.Show) app.Balloon(kind, title, text, target);
        return answer;
    }

    /// <summary>Before the settings window opens, so that the plan sees the news as the window will.</summary>
    private void StartNotices(bool windowShown)
    {
        var memory = ConfigWhatsNewMemory.Default;
        var pick = StartNoticePlanner.Pick(SettingsWindow.News(memory, TodayCardSettings.ActiveGame(), newOnly: true).Count > 0,
            windowShown, memory.TrayTold >= WhatsNewCatalog.Default.Level);
        Log.Info($"Start notice: {pick}.");
        if (pick != StartNoticeKind.Day)
            _startSpentOn = TodayCardSettings.DayKey(TodayCardSettings.ActiveGame(), DateTimeOffset.Now, TodayCardSettings.ServerId);
        _newsTrayDue = pick == StartNoticeKind.NewsTray;

        // The stamina-full notice goes through the same gate and balloon; refused, it stays armed and asks again.
        StaminaAlarm.Show = notice => ShowNotice(NoticeKind.Stamina, notice.Title, notice.Body, SettingsNavigation.Home) == NoticeGateResult.Show;
        NewStoryNotices.Default.Raised += () => Dispatcher.BeginInvoke(TryNewStory);
        _guessPoller = new GuessStandingPoller(
            ct => new BelvarexApiClient().GetGuessStandingAsync(Session!, GuessBoard(),
                GuessOvertakeRule.Since(GuessNotifySettings.Baselines, GuessBoard()), ct),
            () => !string.IsNullOrEmpty(Session), GuessNotifySettings.Schedule);
        _guessPoller.StandingRead += standing => Dispatcher.BeginInvoke(() => OnStandingRead(standing));
        _guessPoller.Start();

        // Higher kinds ask first.
        _noticeTimer.Interval = DayNoticeSettings.Delay;
        _noticeTimer.Tick += (_, _) =>
        {
            _noticeTimer.Interval = DayNoticeSettings.Retry;
            TryGuess();
            TryNewStory();
            TryNewsTray();
            TryDayNotice();
        };
        _noticeTimer.Start();
    }

    private void StopNotices()
    {
        _noticeTimer.Stop();
        _guessPoller?.Dispose();
    }

    private static string? Session => LicenseService.CurrentActivation?.DeviceSessionJwt;

    private bool Translating => (MainWindow as MainWindow)?.IsTranslationRunning == true;

    private static string Res(string key, string fallback) => Current?.TryFindResource(key) as string ?? fallback;

    /// <summary>The gate's answer for a kind now; the kind's own day stamp says whether it showed today.</summary>
    private NoticeGateResult AskGate(NoticeKind kind, bool kindEnabled)
    {
        var now = DateTimeOffset.Now;
        return NoticeGate.Default.Ask(kind, kindEnabled, Config.Get<string>(KindShownKeyPrefix + kind) == NoticeGate.DayOf(now),
            now, () => NoticeScreen.Read(Translating));
    }

    /// <summary>Puts the balloon up and counts it against the day.</summary>
    private void Balloon(NoticeKind kind, string title, string text, string? target)
    {
        var now = DateTimeOffset.Now;
        _tray?.ShowBalloon(title, text, target is null ? null : () => OpenTarget(target));
        NoticeGate.Default.Shown(kind, now);
        Config.Set(KindShownKeyPrefix + kind, NoticeGate.DayOf(now));
        Log.Info($"Notice shown: {kind}.");
    }

    /// <summary>An https link opens in the browser; anything else is a settings page.</summary>
    private void OpenTarget(string target)
    {
        if (!target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            OpenSettings(target);
            return;
        }
        SettingsWindow.OpenInBrowser(target);
    }

    /// <summary>The start's one news balloon, unless the card told the news meanwhile.</summary>
    private void TryNewsTray()
    {
        if (!_newsTrayDue) return;
        var memory = ConfigWhatsNewMemory.Default;
        var rows = SettingsWindow.News(memory, TodayCardSettings.ActiveGame(), newOnly: true);
        if (StartNoticePlanner.NewsTray(memory.SeenThrough >= WhatsNewCatalog.Default.Level, rows.Count)
            != StartNoticePlanner.NewsTrayStep.Send)
        {
            _newsTrayDue = false;
            NoticeGate.Default.Withdraw(NoticeKind.News);
            return;
        }
        var polish = UiLanguage.Current.StartsWith("pl", StringComparison.OrdinalIgnoreCase);
        var answer = ShowNotice(NoticeKind.News, Res("News_Title", "New in Kaption"),
            string.Join("\n", rows.Take(3).Select(e => e.Text(polish)!.Title)), SettingsNavigation.Home, memory.Enabled);
        if (answer == NoticeGateResult.Show) memory.TrayTold = WhatsNewCatalog.Default.Level;
        if (!NoticeGate.IsWait(answer)) _newsTrayDue = false;
    }

    /// <summary>The newest pending new story, shown once: the balloon acknowledges it, and opens the story's page.</summary>
    private void TryNewStory()
    {
        if (NewStoryNotices.Default.Current(DateTimeOffset.Now) is not { } story)
        {
            NoticeGate.Default.Withdraw(NoticeKind.NewStory);
            return;
        }
        var name = GameRegistry.Current.FindByWireId(story.Game)?.Name ?? story.Game;
        if (ShowNotice(NoticeKind.NewStory, Res("NewStory_Title", "A new story, in Polish"),
                NewStoryText.Line(Res("NewStory_Line_Format", "{0} {1}"), name, story.Version),
                NewStoryText.PageUrl(StoryPageFormat, story)) == NoticeGateResult.Show)
            NewStoryNotices.Default.Dismiss(story);
    }

    /// <summary>Once a day, after its delay: captured here, built, and delivered if the day still holds.</summary>
    private async void TryDayNotice()
    {
        if (_dayNoticeBusy) return;
        var now = DateTimeOffset.Now;
        var request = DayNoticeRequest.Capture(GameRegistry.Current.Listed, TodayCardSettings.ActiveGame(),
            TodayCardSettings.ServerId!, FarmCardSettings.Uid!, StaminaSettings.LoadSeen, TodayCardSettings.LastShownDay,
            UiLanguage.Current, now);
        var step = DayNoticeRule.Next(DayNoticeSettings.Enabled, DayNoticeSettings.LastDay, request.DayKey, _startSpentOn,
            otherWaits: Enum.GetValues<NoticeKind>().Any(k => k != NoticeKind.Day && NoticeGate.Default.IsWaiting(k, now)),
            mayInterrupt: NoticeScreen.Read(Translating) is { Translating: false, GameInFront: false, Quns: GuessNoticeGate.QunsAcceptsNotifications });
        if (step != DayNoticeStep.Show)
        {
            if (step != DayNoticeStep.Wait) NoticeGate.Default.Withdraw(NoticeKind.Day);
            return;
        }
        _dayNoticeBusy = true;
        try
        {
            var outcome = await DayNoticeLoader.PrepareAndDeliverAsync(request,
                r => DayNoticeLoader.BuildAsync(r, TodayCardSources.Live, TodayCardSettings.HasCard, Res),
                r => r.StillCurrent(TodayCardSettings.ActiveGame(), TodayCardSettings.ServerId, FarmCardSettings.Uid,
                    TodayCardSettings.LastShownDay, DateTimeOffset.Now),
                DeliverDayNotice);
            if (outcome == DayNoticeOutcome.Nothing) NoticeGate.Default.Withdraw(NoticeKind.Day);
        }
        finally
        {
            _dayNoticeBusy = false;
        }
    }

    /// <summary>Through the gate; clicking opens the dashboard when the notice's card is the selected game's.</summary>
    private bool DeliverDayNotice(DayNoticeRequest request, DayNoticeText text)
    {
        if (AskGate(NoticeKind.Day, DayNoticeSettings.Enabled) != NoticeGateResult.Show) return false;
        var opensCard = DayNoticeContent.ClickOpensCard(text.OpensCard, request.Selected?.Id, TodayCardSettings.ActiveGame()?.Id ?? "");
        Balloon(NoticeKind.Day, text.Title, text.Body, opensCard ? SettingsNavigation.Home : null);
        DayNoticeSettings.LastDay = request.DayKey;
        return true;
    }

    /// <summary>The selected game's board; the overall one is always watched beside it.</summary>
    private static string GuessBoard() => TodayCardSettings.ActiveGame()?.Id ?? "";

    /// <summary>A standing read: the overtake rule against the kept references, and a notice when one is due.</summary>
    private void OnStandingRead(GuessStanding standing)
    {
        GuessNotifySettings.Baselines = _guess.Read(GuessNotifySettings.Baselines, standing, GuessBoard(),
            GuessNotifySettings.Today(DateTime.Now), GuessNotifySettings.LastShownDay, o => GuessNoticeText.Build(o, Res), out _);
        Log.Info(GuessOvertakeRule.Describe(standing, _guess.LastOutcome, _guessPoller!.DelayAfter(standing)));
        TryGuess();
    }

    /// <summary>The pending overtake notice through the shared gate; it opens the ranked lobby.</summary>
    private void TryGuess()
    {
        if (_guess.Notice is not { } notice || !_guess.Undelivered) return;
        var today = GuessNotifySettings.Today(DateTime.Now);
        var step = _guess.Next(today, GuessNotifySettings.Enabled, AskGate(NoticeKind.Guess, GuessNotifySettings.Enabled)).Step;
        if (step == GuessDeliveryStep.ShowBalloon)
        {
            Balloon(NoticeKind.Guess, notice.Title, notice.Body, GuessLinks.RankedLobby(UiLanguage.Current));
            GuessNotifySettings.LastShownDay = today;
            GuessNotifySettings.Baselines = _guess.Delivered(GuessNotifySettings.Baselines, GuessBoard());
        }
        else if (step != GuessDeliveryStep.Wait)
        {
            // Off, shown already today, or worked out on another day: dropped.
            _guess.Clear();
            NoticeGate.Default.Withdraw(NoticeKind.Guess);
        }
    }
}
