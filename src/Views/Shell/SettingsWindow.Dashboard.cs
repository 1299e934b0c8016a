/*
 * Builds the dashboard column and keeps it current. AddDashboard runs once: it places the start
 * card, update, spotlight and pack parts first, hooks the one-second timer, the update event and
 * the Home tab, and starts the one-time feed read. The start card is recomputed from CardInputs on
 * every tick but rebuilt only when the tuple of what it shows changes from `_shownCard`. Card
 * actions, region answers and a language change clear `_shownCard` to force a rebuild. The fields
 * `_downloading`, `_packDownload`, `_latestPacks` and `_feedsRead` are set by the feed read and
 * the download and read back by the start card and pack parts.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Automation;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Guess;
using GI_Subtitles.Services.Translation;
using GI_Subtitles.Services.Update;
using Rectangle = System.Drawing.Rectangle;
using static GI_Subtitles.Views.Shell.PageParts;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// The dashboard: the start card (what to do next, from <see cref="StartCardModel"/>), a waiting update,
/// the spotlight rows, the translation pack and the newest release note. The other cards go under them
/// in <see cref="Dashboard"/>.
/// </summary>
public partial class SettingsWindow
{
    /// <summary>The dashboard's column: its own parts first, then each card added to it.</summary>
    private readonly StackPanel Dashboard = Column();
    /// <summary>
    /// The four parts are added to the top of the dashboard in this order, so cards added later by
    /// other parts of the window sit below them.
    /// </summary>
    private readonly StackPanel _startCard = new(), _dashUpdate = new(), _dashSpotlight = new(), _dashPacks = new();
    /// <summary>The loop's state changes on its own, so the start card is read again every second.</summary>
    private readonly DispatcherTimer _cardTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Carried from call to call: SessionCheckModel.Next takes the previous state, so each
    /// CardInputs call (one a second) is one step of the check, and Dismiss replaces it.
    /// </summary>
    private SessionCheckState _sessionCheck;
    /// <summary>
    /// The boxed tuple the start card was last built from; null means the next ShowStartCard
    /// rebuilds whatever the tuple holds.
    /// </summary>
    private object? _shownCard;
    /// <summary>
    /// False until ReadFeeds has finished. Before that, a null `_latestPacks` means "not read yet",
    /// not "offline".
    /// </summary>
    private bool _feedsRead;
    /// <summary>
    /// Null both before the read and after a failed read; `_feedsRead` tells the two apart.
    /// </summary>
    private IReadOnlyList<LatestPack>? _latestPacks;
    private ReleaseNote? _note;
    /// <summary>How the player's last download asked from the packs ended; null before one.</summary>
    private DictionarySyncStatus? _packDownload;
    /// <summary>
    /// True only while DictionarySyncService.SyncAsync is awaited; the start card reads it on its
    /// next tick.
    /// </summary>
    private bool _downloading;

    /// <summary>
    /// Called once when the window is built; every subscription here is undone on Closed.
    /// </summary>
    private void AddDashboard()
    {
        foreach (var part in new[] { _startCard, _dashUpdate, _dashSpotlight, _dashPacks })
            Dashboard.Children.Add(part);
        Page(SettingsNavigation.Home).Children.Add(Scroll(Dashboard));
        // Each tick only recomputes; the tuple check in ShowStartCard keeps an unchanged card from
        // being rebuilt.
        _cardTimer.Tick += (_, _) => ShowStartCard();
        UpdateService.Checked += OnUpdateChecked;
        // The update event is static, so the handler is removed on close and no longer reaches a
        // closed window.
        Closed += (_, _) => { _cardTimer.Stop(); UpdateService.Checked -= OnUpdateChecked; };
        Rail.SelectionChanged += (_, e) =>
        {
            // SelectionChanged is a routed event and also bubbles up from selectors inside the
            // pages; checking Source keeps to the rail's own tab changes.
            if (e.Source == Rail && (Rail.SelectedItem as TabItem)?.Tag as string == SettingsNavigation.Home)
                ShowPacks();
        };
        // Shown before the feeds arrive: ReadFeeds is async void and returns at its first await,
        // so the card first shows the state without feed data.
        ShowStartCard();
        ShowUpdate();
        ReadFeeds();
        _cardTimer.Start();
    }

    /// <summary>Every part of the dashboard again, in the UI language now in force.</summary>
    private void ShowDashboard()
    {
        // The tuple doesn't change with the language, so it is cleared to force the start card to
        // be rebuilt with the new texts.
        _shownCard = null;
        ShowStartCard();
        ShowUpdate();
        // The spotlight rows depend on the feed's pack list, so they are not drawn before the
        // feeds are read.
        if (_feedsRead) ShowSpotlight();
        ShowPacks();
        ShowCodes();
        ShowAssist();
        ShowNews();
        ShowToday();
    }

    /// <summary>
    /// Falls back from the resource string to the given fallback and then to the key itself; for
    /// example, a missing "Dash_Packs" with no fallback shows "Dash_Packs".
    /// </summary>
    private string Res(string key, string? fallback = null) => TryFindResource(key) as string ?? fallback ?? key;

    private string ResF(string key, params object?[] args) => string.Format(CultureInfo.CurrentCulture, Res(key), args);

    /// <summary>
    /// When the configured game id is not in the registry, the registry's default game stands in,
    /// so the dashboard always has a game.
    /// </summary>
    private static GameManifest DashGame() => SelectedGame() ?? GameRegistry.Current.Default;

    /// <summary>The game's subtitle language: the one chosen on the game page, else the first its manifest translates into.</summary>
    private static string PackLanguage(GameManifest game) =>
        TranslationLayerRegistry.LangOf(Config.Get<string>(GamePage.LanguageKey) ?? game.Translation?.Targets?.FirstOrDefault());

    /// <summary>
    /// Checks for the text file of the game's id in the language PackLanguage gives.
    /// </summary>
    internal static bool PackOnDisk(GameManifest game) => File.Exists(GameText.TextFile(game.Id, PackLanguage(game)));

    /// <summary>Both feeds are read once per process; a failed read comes back null and reads as offline.</summary>
    private async void ReadFeeds()
    {
        // The two reads run one after the other. The note's language is taken from the game chosen
        // at the moment of the read.
        _latestPacks = await DashboardFeeds.LatestPacksAsync();
        _note = await DashboardFeeds.LatestReleaseNoteAsync(PackLanguage(DashGame()));
        // Set before the parts are drawn, so the start card's Offline flag can now read a null
        // pack list as a failed read.
        _feedsRead = true;
        ShowPacks();
        // Only this first showing is counted; later calls (dismiss, a language change) go through
        // ShowSpotlight without counting.
        SpotlightRules.CountShown(ShowSpotlight());
        ShowStartCard();
    }

    /// <summary>
    /// Gathers one snapshot of the overlay, the files, the config and the feeds for StartCardModel;
    /// it also advances `_sessionCheck` as a side effect.
    /// </summary>
    private StartCardInputs CardInputs()
    {
        var overlay = Overlay;
        var game = DashGame();
        var lang = PackLanguage(game);
        var translating = overlay?.IsTranslationRunning == true;
        // Without an overlay the evidence is the default value, so MatchedReads is 0 and
        // FirstLineShown is false.
        var evidence = overlay?.SessionEvidence.Snapshot() ?? default;
        var profile = GameRegionProfile.ForCurrentGame();
        // The check's black-screen verdict holds only for a game window on this desktop.
        var context = new SessionCheckContext(translating,
            translating && GameWindowDetector.FindGameWindow(profile) is not null, evidence.MatchedReads == 0);
        // The thresholds come from the current game's region profile, so different games can trip
        // the check at different counts.
        _sessionCheck = SessionCheckModel.Next(_sessionCheck, evidence, SessionCheckThresholds.From(profile), context);
        // Without an overlay nothing blocks the start (StartGate.None), and WaitingForGame is then
        // false.
        var gate = overlay?.FirstClosedGate() ?? StartGate.None;
        var packMissing = !PackOnDisk(game);
        var loaded = overlay?.LoadedGame;
        return new StartCardInputs
        {
            Translating = translating,
            LinesThisSession = evidence.MatchedReads,
            Downloading = _downloading,
            IndexBuilding = overlay?.IndexBuilding == true,
            Reader = overlay?.Reader ?? ReaderState.Unknown,
            ReaderOnCpu = overlay?.ReaderOnCpu == true,
            Offline = _feedsRead && _latestPacks is null,
            PackOnDisk = !packMissing,
            PackMissing = packMissing,
            PackComing = PackAvailability.IsComing(game.Id, lang),
            DeviceLimit = SessionNotices.DeviceLimitReached,
            WaitingForGame = gate == StartGate.GameRunning,
            GameName = game.Name,
            AutoStartBlockedBy = gate,
            // A game chosen since the translation was loaded waits for a restart.
            GameSwitchPending = loaded is not null && GameSwitchHold.AwaitsRestart(loaded, Config.Get<string>("Game", "Genshin")),
            LoadedGameName = loaded is null ? null : GameRegionProfile.DisplayNameOf(loaded),
            RegionAutoFill = overlay?.RegionNote ?? RegionAutoFillNote.None,
            AreaAutomatic = DialogueAreaStore.Mode == DialogueAreaMode.Auto,
            AreaHold = overlay?.AreaHold ?? AreaHold.None,
            SessionCheck = _sessionCheck.Kind,
            FirstLineShown = evidence.MatchedReads > 0,
        };
    }

    /// <summary>Rebuilt only when what it says changes, so a button under the pointer stays put.</summary>
    private void ShowStartCard()
    {
        // Tuples compare element by element, so a new tuple equal to the stored one returns early.
        // A null `_shownCard` never equals, so the card is rebuilt.
        var inputs = CardInputs();
        var card = StartCardModel.Compute(inputs);
        var shown = (card.Kind, card.Action, card.Gate, card.ShowOfflineNote, card.ShowCpuNote, card.ShowRegionAutoSetNote,
            card.RegionNote, card.AreaHold, card.RegionAutoFailed, card.ShowProgress, card.Progress, inputs.GameName, inputs.LoadedGameName);
        if (shown.Equals(_shownCard)) return;
        _shownCard = shown;

        // The whole card is rebuilt; that is why the tuple check guards it, so buttons under the
        // pointer are not replaced every second.
        _startCard.Children.Clear();
        // A card kind that belongs to the session check gets a heading named after the check, e.g.
        // "shell_Card_" plus the check's name.
        var check = StartCardModel.SessionCheckOf(card.Kind);
        if (check != SessionCheckKind.None)
            _startCard.Children.Add(Heading(Res("shell_Card_" + check)));
        // A failed automatic region overrides the kind's text. Otherwise the key follows the kind,
        // e.g. Downloading gives "Dash_Card_Downloading". The game name and the loaded game's name
        // are passed as {0} and {1}.
        var say = card.RegionAutoFailed ? "Dash_Card_RegionAutoFailed" : "Dash_Card_" + card.Kind;
        _startCard.Children.Add(Para(ResF(say, inputs.GameName, inputs.LoadedGameName), size: 15));
        // Progress runs from 0 to 1. When the card has no progress to show, the bar runs
        // indeterminate.
        if (card.Kind == StartCardKind.Downloading)
            _startCard.Children.Add(new ProgressBar { Height = 4, Margin = new Thickness(0, 6, 0, 0), Maximum = 1, Value = card.Progress, IsIndeterminate = !card.ShowProgress });
        if (card.ShowOfflineNote) _startCard.Children.Add(Para(Res("Dash_Note_Offline"), muted: true));
        if (card.ShowCpuNote) _startCard.Children.Add(Para(Res("Dash_Note_Cpu"), muted: true));
        if (card.AreaHold != AreaHold.None) _startCard.Children.Add(Para(Res("Dash_Note_Hold_" + card.AreaHold), muted: true));

        var buttons = Row();
        if (card.Action != StartCardAction.None)
            buttons.Children.Add(Act(Res("Dash_Action_" + card.Action), () => DoCardAction(card.Action), StartCardModel.IsGradientAction(card.Action)));
        // Offered next to the main action, as a way to set the area by hand on the Regions page.
        if (StartCardModel.OffersAreaAsSecondFix(card.Kind, card.AreaAutomatic))
            buttons.Children.Add(Act(Res("Dash_Action_SetManually"), () => ShowPage("Regions")));
        // Dismissing changes the check's state, so the next computed card differs and is rebuilt.
        if (check != SessionCheckKind.None)
            buttons.Children.Add(Act(Res("Dash_Action_Dismiss"), () => { _sessionCheck = _sessionCheck.Dismiss(); ShowStartCard(); }));
        _startCard.Children.Add(buttons);

        if (card.ShowRegionAutoSetNote)
        {
            _startCard.Children.Add(Para(Res("Dash_Note_Region_" + card.RegionNote), muted: true));
            // Only region notes that have a pair of answers get the two buttons.
            if (StartCardModel.NoteActions(card.RegionNote) is { } answers)
                _startCard.Children.Add(Row(
                    Act(Res("Dash_Region_" + answers.First), () => AnswerRegionNote(answers.First)),
                    Act(Res("Dash_Region_" + answers.Second), () => AnswerRegionNote(answers.Second))));
        }
    }

    /// <summary>
    /// After every action `_shownCard` is cleared and the card is redrawn at once, not on the next
    /// tick.
    /// </summary>
    private void DoCardAction(StartCardAction action)
    {
        switch (action)
        {
            case StartCardAction.Start or StartCardAction.StartAnyway: Overlay?.StartTranslation(); break;
            case StartCardAction.Stop: Overlay?.StopTranslation(); break;
            case StartCardAction.Retry: DownloadPacks(); break;
            case StartCardAction.RetryReader: Overlay?.RetryReader(); break;
            case StartCardAction.RestartApp:
                // Starts a new process of the same executable before shutting this one down.
                Process.Start(Environment.ProcessPath!);
                Application.Current.Shutdown();
                break;
            // The pack part is on the same dashboard, so "open" only scrolls it into view.
            case StartCardAction.OpenPacks: _dashPacks.BringIntoView(); break;
            case StartCardAction.OpenAccount: OpenInBrowser(SiteUrl("/account")); break;
            case StartCardAction.OpenBorderlessGuide: OpenInBrowser(SiteUrl("/help/borderless")); break;
            case StartCardAction.OpenLanguageGuide: OpenInBrowser(SiteUrl("/help/game-language")); break;
            case StartCardAction.CheckArea or StartCardAction.ResolveGate: ShowPage("Regions"); break;
        }
        _shownCard = null;
        ShowStartCard();
    }

    /// <summary>A page of the program's site (the setting <c>AppUrl</c>).</summary>
    private static string SiteUrl(string path) => Services.Network.AppSite.Url(path);

    /// <summary>
    /// After any answer the card is redrawn, so the answered note goes away.
    /// </summary>
    private void AnswerRegionNote(RegionNoteAction answer)
    {
        switch (answer)
        {
            case RegionNoteAction.KeepWidened: DialogueAreaStore.KeepWidened(); break;
            case RegionNoteAction.KeepExact: DialogueAreaStore.KeepExact(true); break;
            case RegionNoteAction.KeepMine: DialogueAreaStore.KeepMine(); break;
            case RegionNoteAction.UseGameFrame:
                // The profile's area on the game's client, placed as the automatic area.
                var profile = GameRegionProfile.ForCurrentGame();
                // With no game window found, nothing is committed; the card is still redrawn
                // below.
                if (GameWindowDetector.FindGameWindow(profile) is not { } w) break;
                var client = new Rectangle(w.GameX, w.GameY, w.GameW, w.GameH);
                // Places the profile's area over the game's client rectangle, within the virtual
                // screen and monitor bounds. Only a Placed result is stored, as the automatic
                // area.
                var placed = DialogueAreaPlacement.Place(profile, client,
                    System.Windows.Forms.SystemInformation.VirtualScreen, DialogueAreaPlacement.MonitorBounds());
                if (placed.Status == PlacementStatus.Placed)
                    DialogueAreaStore.Commit(placed.Area, DialogueAreaMode.Auto, AreaOrigin.Chosen, false, client);
                break;
        }
        _shownCard = null;
        ShowStartCard();
    }

    /// <summary>Raised on a worker thread; the help page shows every result, the dashboard only a release to install.</summary>
    private void OnUpdateChecked(UpdateCheckResult result) => Dispatcher.BeginInvoke(() =>
    {
        // Both the dashboard and the help page show the result; this runs on the UI thread by way
        // of BeginInvoke.
        ShowUpdate();
        ShowUpdateCheck(result);
    });

    /// <summary>Only a release waiting to be installed is worth the dashboard's room.</summary>
    private void ShowUpdate()
    {
        _dashUpdate.Children.Clear();
        // Any other status, or no check yet, leaves the part empty.
        if (UpdateService.Last is not { Status: UpdateStatus.Available } result) return;
        _dashUpdate.Children.Add(Para(ResF("Dash_Update_Format", result.Info?.Version)));
        // The install task is started and not awaited here.
        _dashUpdate.Children.Add(Row(Act(Res("Dash_Update_Install"), () => _ = UpdateService.ApplyAsync(result))));
    }

    /// <summary>
    /// Returns the rows it drew, so ReadFeeds can count the first showing.
    /// </summary>
    private SpotlightRows ShowSpotlight()
    {
        var game = DashGame().Id;
        var rows = SpotlightRules.Rows(SpotlightRules.FromConfig(new SpotlightInputs
        {
            SetupCompleted = Config.Get("SetupCompleted", false),
            OnboardingRanThisLaunch = OnboardingWindow.RanThisLaunch,
            WuWaPolishListed = SpotlightRules.HasWuWaPolish(_latestPacks, out var wuwaVersion),
            WuWaComing = PackAvailability.IsComing("wuwa", "pl"),
            WuWaGameVersion = wuwaVersion,
            WuWaSelected = game == "wuwa",
            EndfieldPolishListed = SpotlightRules.HasEndfieldPolish(_latestPacks, out var endfieldVersion),
            EndfieldComing = PackAvailability.IsComing("endfield", "pl"),
            EndfieldGameVersion = endfieldVersion,
            EndfieldSelected = game == "endfield",
        }));
        _dashSpotlight.Children.Clear();
        // No rows leaves the part empty, without its heading.
        if (!rows.Any) return rows;
        _dashSpotlight.Children.Add(Heading(Res("Dash_Spotlight")));
        // Works out the space above each row; the first WuWa row always sits at gap 0.
        var gaps = SpotlightRules.RowGaps(rows.WuWa, rows.Endfield, rows.Guess);
        if (rows.WuWa)
            Spot(ResF("Dash_Spot_Polish", GameRegistry.Current.FindByWireId("wuwa")?.Name, rows.WuWaVersion), 0,
                Res("Dash_Spot_" + rows.WuWaAction),
                () => { if (rows.WuWaAction == SpotlightWuWaAction.Play) Overlay?.StartTranslation(); else ShowPage(SettingsNavigation.Game); },
                () => SpotlightRules.MarkSeen(wuwa: true, guess: false));
        if (rows.Endfield)
            Spot(ResF("Dash_Spot_Polish", GameRegistry.Current.FindByWireId("endfield")?.Name, rows.EndfieldVersion), gaps.Keys,
                Res("Dash_Spot_Choose"), () => ShowPage(SettingsNavigation.Game),
                () => SpotlightRules.MarkSeen(wuwa: false, guess: false, endfield: true));
        if (rows.Guess)
            Spot(Res("Dash_Spot_Guess"), gaps.Last, Res("Dash_Spot_Play"), () => OpenInBrowser(GuessLinks.Play(UiLanguage.Current)),
                () => SpotlightRules.MarkSeen(wuwa: false, guess: true));
        return rows;
    }

    /// <summary>A spotlight row: acting on it or closing it marks it seen.</summary>
    private void Spot(string text, double gap, string action, Action act, Action markSeen)
    {
        // Each row is built anew, and ShowSpotlight clears the part before calling this.
        var row = Row();
        row.Margin = new Thickness(0, gap, 0, 0);
        var say = Para(text);
        say.MaxWidth = 520;
        row.Children.Add(say);
        // Marks the row seen before redrawing, so it is gone from the rebuilt part; the action
        // runs between the two.
        row.Children.Add(Act(action, () => { markSeen(); act(); ShowSpotlight(); }));
        row.Children.Add(Act("×", () => { markSeen(); ShowSpotlight(); }));
        _dashSpotlight.Children.Add(row);
    }

    /// <summary>
    /// Rebuilt on the Home tab, after the feed read, after a download and on a language change.
    /// </summary>
    private void ShowPacks()
    {
        var overlay = Overlay;
        var game = DashGame();
        var lang = PackLanguage(game);
        var file = GameText.TextFile(game.Id, lang);
        var onDisk = File.Exists(file);
        var missing = !onDisk;
        var coming = PackAvailability.IsComing(game.Id, lang);
        // Matches the feed's entry for this game and language, ignoring case. It is null before
        // the feeds are read, after a failed read, or when the pack is not listed.
        var latest = _latestPacks?.FirstOrDefault(p => string.Equals(p.Game, game.Id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(p.Language, lang, StringComparison.OrdinalIgnoreCase));
        // The installed version is the pack sync's record: a pack on disk without one (put there by hand) is of
        // unknown freshness.
        string? installed = onDisk ? DictionarySyncService.InstalledVersion(file) : null;
        // A file on disk with no sync record gives Unknown. Otherwise PackStatus.Compare weighs
        // the installed version against the listed one, either of which may be null.
        var freshness = onDisk && installed is null ? PackFreshness.Unknown : PackStatus.Compare(installed, latest?.PackVersion);

        _dashPacks.Children.Clear();
        _dashPacks.Children.Add(Heading(Res("Dash_Packs")));
        // The reader chip counts as GPU unless the overlay reports CPU. The subtitles chip counts
        // as ready only when the file exists and no index is building.
        var chips = Para(EngineLabels.Chip(overlay?.ReaderOnCpu != true, Res) + " · "
            + EngineLabels.SubtitlesChip(onDisk && overlay?.IndexBuilding != true, missing, coming, Res), muted: true);
        chips.ToolTip = EngineLabels.SubtitlesTip(game.Name, lang, false, 0, 0, CultureInfo.CurrentCulture, Res);
        _dashPacks.Children.Add(chips);
        // The key follows the freshness value. "—" stands in the text when no listed version is
        // known.
        var status = ResF("Dash_Pack_" + freshness, latest?.PackVersion ?? "—", installed);
        if (onDisk) status += " · " + PackStatus.FormatSize(new FileInfo(file).Length, CultureInfo.CurrentCulture);
        _dashPacks.Children.Add(Para(status));
        // The banner weighs the last download's outcome against what keeps the sync from running
        // now; it can be absent.
        if (DictionarySyncNotice.ForBanner(_packDownload, PackSyncStatus(game)) is { } banner)
            _dashPacks.Children.Add(Para(Res(banner.Key, banner.Fallback), muted: true));
        // Offered only when a listed pack exists and is either not installed or newer than the
        // installed one.
        if (latest is not null && freshness is PackFreshness.NotInstalled or PackFreshness.UpdateAvailable)
            _dashPacks.Children.Add(Row(Act(Res("Dash_Pack_Download"), DownloadPacks)));

        // A new story already told by its balloon is not told again.
        if (_note is { } note
            && !GI_Subtitles.Services.Notices.NewStoryNotices.Default.Acknowledges(note.Game ?? "", note.GameVersion ?? "", note.Kind ?? ""))
        {
            // The game's display name comes from its wire id, with the raw id and then "" as
            // fallbacks.
            var title = ReleaseNoteTitle.Build(GameRegistry.Current.FindByWireId(note.Game ?? "")?.Name ?? note.Game ?? "",
                note.GameVersion ?? "", note.Kind, note.Tagline,
                Res("Dash_Note_NewVersion"), Res("Dash_Note_NewVersion_NoTagline"), Res("Dash_Note_Revision"));
            _dashPacks.Children.Add(Heading(title));
            // The line count is shown only when the note reports new lines.
            if (note.NewLines > 0)
                _dashPacks.Children.Add(Para(Plural.Format(Res("Dash_Note_Lines"), note.NewLines, CultureInfo.CurrentCulture), muted: true));
        }
    }

    /// <summary>What keeps the pack sync from running: it needs a game and the licence's session.</summary>
    private static DictionarySyncStatus PackSyncStatus(GameManifest? game) =>
        game is null ? DictionarySyncStatus.NotConfigured
        : string.IsNullOrEmpty(App.LicenseService.CurrentActivation?.DeviceSessionJwt) ? DictionarySyncStatus.NotSignedIn
        : DictionarySyncStatus.Ok;

    /// <summary>The download button: the pack sync runs with the session; without one it can't start, and the
    /// banner says why.</summary>
    private async void DownloadPacks()
    {
        // Sets the status and redraws first, so the banner shows at once why a download cannot
        // start. SelectedGame has no default fallback, so an unknown game gives NotConfigured.
        _packDownload = PackSyncStatus(SelectedGame());
        ShowPacks();
        if (_packDownload != DictionarySyncStatus.Ok || SelectedGame() is not { } game) return;
        var lang = PackLanguage(game);
        // Set for the length of the await; the start card's one-second tick shows the download.
        _downloading = true;
        var result = await DictionarySyncService.SyncAsync(App.LicenseService.CurrentActivation?.DeviceSessionJwt,
            game.GameId, lang);
        _downloading = false;
        _packDownload = result.Status;
        // The version changes are passed on to the new-story notices, which ShowPacks checks
        // before showing the release note again.
        GI_Subtitles.Services.Notices.NewStoryNotices.Default.Offer(result.VersionChanges, DateTimeOffset.Now);
        // The overlay reads a changed pack of its game and language from the next line on.
        if (result.Downloaded > 0) Overlay?.OnPackDownloaded(game.GameId, lang);
        ShowPacks();
    }
}
