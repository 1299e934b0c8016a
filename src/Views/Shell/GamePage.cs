/*
 * Builds the game settings page: which game is read, its dialogue area, the translation language,
 * how Kaption runs beside the game, and the quick-translate card. Each control writes at once to
 * Config, DialogueAreaStore or the quick-translate view model, so the page has no save step.
 * ShowRegion, ShowCaptureStatus and ShowPreviewAsync redraw the area text, mode buttons, capture
 * status and preview. They run on Loaded, and again on each area or UI-language change while the
 * page is loaded. Picking another game refills the language list and rechecks the restart note.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Core.Settings;
using GI_Subtitles.Services.Capture;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.QuickTranslate;
using GI_Subtitles.Services.Startup;
using static GI_Subtitles.Views.Shell.PageParts;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// The game page: the game and the dialogue area translation reads, the translation language, and how
/// Kaption runs beside the game. Every control writes its setting at once; the readers take it from there.
/// </summary>
public sealed class GamePage : ScrollViewer
{
    /// <summary>The translation language, one of the game's <see cref="GameTranslation.Targets"/>.</summary>
    public const string LanguageKey = "TranslationLanguage";

    /// <summary>Whether translation starts by itself when the game comes to the front (the setting <c>AutoStartController</c> is created with).</summary>
    public const string AutoStartTranslationKey = "AutoStartTranslation";
    /// <summary>
    /// The toggle below reads the setting with this default, so until the player turns it off,
    /// translation starts by itself.
    /// </summary>
    public const bool AutoStartTranslationDefault = true;

    /// <summary>
    /// The owner supplies the nav rail for the game accent. It is minimized while an area is drawn,
    /// and it is handed to the preview capture so it stays out of the shot.
    /// </summary>
    private readonly SettingsWindow _owner;
    private readonly ComboBox _games = new() { MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _restartNote = Text("game_RestartNote", muted: true);
    private readonly ComboBox _languages = new() { MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _region = new() { Margin = new Thickness(0, 4, 0, 4) };
    private readonly Image _preview = new() { MaxHeight = 220, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _monitor = Text("", muted: true);
    /// <summary>
    /// These three share the "area" group and are assigned in the constructor. ShowRegion sets
    /// their checked state from the store's mode, not from their own clicks.
    /// </summary>
    private readonly RadioButton _auto, _hand, _exact;
    private readonly TextBlock _autoNote = Text("game_Region_AutoNote", muted: true);
    /// <summary>
    /// This panel is shown only while the store reports the area as widened. ShowRegion switches
    /// it.
    /// </summary>
    private readonly StackPanel _widened;
    private readonly TextBlock _captureStatus = Text("", muted: true);
    /// <summary>Windows' answer is the overlay's: it asked at the start, and this page asks again for it.</summary>
    private static WindowsHideAnswer HideAnswer
    {
        // When the main window is not a MainWindow, reading gives NotAsked and writing is dropped.
        get => (Application.Current?.MainWindow as MainWindow)?.HideAnswer ?? WindowsHideAnswer.NotAsked;
        set { if (Application.Current?.MainWindow is MainWindow overlay) overlay.HideAnswer = value; }
    }

    public GamePage(SettingsWindow owner)
    {
        _owner = owner;
        foreach (var profile in GameRegistry.Current.Profiles)
        {
            var item = new ComboBoxItem { Tag = profile.GameId };
            GamePickerContent.Apply(item, profile);
            _games.Items.Add(item);
        }
        // If the saved game is not among the profiles, Item returns null and nothing is selected.
        // The handler is attached only after this, so building the page writes no game setting.
        _games.SelectedItem = Item(_games, GameRegionProfile.ForCurrentGame().GameId);
        _games.SelectionChanged += (_, _) => { if (_games.SelectedItem is ComboBoxItem { Tag: string id }) PickGame(id); };
        FillLanguages();
        // Clearing the list in FillLanguages fires this with no item, which the pattern skips.
        // Selecting afterwards writes the picked code, so a game that lacks the saved language
        // saves its first one.
        _languages.SelectionChanged += (_, _) => { if (_languages.SelectedItem is ComboBoxItem { Tag: string code }) Config.Set(LanguageKey, code); };
        ShowRestartNote();

        // Auto keeps the current region string and only changes the mode.
        _auto = Choice("area", "game_Region_Auto", () => DialogueAreaStore.Commit(DialogueAreaStore.Region, DialogueAreaMode.Auto, AreaOrigin.Chosen, false));
        _hand = Choice("area", "game_Region_Hand", () =>
        {
            // Hand mode is committed only when KeepExact(false) returns false.
            if (!DialogueAreaStore.KeepExact(false))
                DialogueAreaStore.Commit(DialogueAreaStore.Region, DialogueAreaMode.Hand, AreaOrigin.Chosen, false);
        });
        // Keeping an area exactly needs one: without it the choice goes back.
        _exact = Choice("area", "game_Region_Exact", () => { if (!DialogueAreaStore.KeepExact(true)) ShowRegion(); });
        // Keep widened redraws here itself. Undo calls KeepExact(true) and does not call
        // ShowRegion.
        _widened = new StackPanel
        {
            Children =
            {
                Text("game_Region_Widened", muted: true),
                Line(Button("game_Region_KeepWidened", () => { DialogueAreaStore.KeepWidened(); ShowRegion(); }),
                     Button("game_Region_Undo", () => DialogueAreaStore.KeepExact(true))),
            },
        };

        // The view model works over the shared settings store. The seconds row follows
        // IsSecondsRowVisible, and the converter collapses it when the flag is false.
        var vm = new QuickTranslateCardViewModel(ConfigSettingsStore.Instance);
        // The slider's range is the settings' own bounds, and the label rounds to whole seconds.
        var seconds = SliderRow("game_Quick_Seconds", Bound(vm, nameof(vm.Seconds), QuickTranslateSettings.MinSeconds, QuickTranslateSettings.MaxSeconds), "{0:0} s");
        seconds.SetBinding(VisibilityProperty, new Binding(nameof(vm.IsSecondsRowVisible)) { Source = vm, Converter = new BooleanToVisibilityConverter() });

        var page = new StackPanel { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        page.Children.Add(Section("game_Title", null, Text("game_Lead", muted: true), _games, _restartNote));
        page.Children.Add(Section("game_Region_Title", SettingsNavigation.SectionRegion,
            Text("game_Region_Lead", muted: true),
            _region,
            Line(Button("game_Region_Pick", PickRegion), Button("game_Region_Refresh", () => _ = ShowPreviewAsync())),
            _preview, _monitor,
            Line(_auto, _hand, _exact), _autoNote, _widened));
        page.Children.Add(Section("game_Packs_Title", SettingsNavigation.SectionPacks, Text("game_Packs_Lead", muted: true), _languages));
        page.Children.Add(Section("game_Advanced_Title", SettingsNavigation.SectionAdvanced,
            Toggle("game_ShowInRecordings", CaptureVisibility.ShowInRecordings, ShowInRecordings),
            _captureStatus,
            Text("game_Placement", muted: true),
            Line(Placement("game_Placement_Beside", SubtitlePlacement.Beside), Placement("game_Placement_OverText", SubtitlePlacement.OverText)),
            Toggle("game_StartWithWindows", Config.Get(WindowsStartup.SettingKey, false), on =>
            {
                Config.Set(WindowsStartup.SettingKey, on);
                WindowsStartup.ApplySetting(on);
            }),
            Toggle("game_AutoStartTranslation", Config.Get(AutoStartTranslationKey, AutoStartTranslationDefault), on => Config.Set(AutoStartTranslationKey, on))));
        // These choices have empty actions. Their state comes only from the two-way bindings to
        // IsAuto, IsTimed and IsManual.
        page.Children.Add(Section("game_Quick_Title", null,
            Line(Bound(Choice("quick", "game_Quick_Auto", () => { }), vm, nameof(vm.IsAuto)),
                 Bound(Choice("quick", "game_Quick_Timed", () => { }), vm, nameof(vm.IsTimed)),
                 Bound(Choice("quick", "game_Quick_Manual", () => { }), vm, nameof(vm.IsManual))),
            seconds,
            SliderRow("game_Quick_FontSize", Bound(vm, nameof(vm.FontSize), QuickTranslateSettings.MinFontSize, QuickTranslateSettings.MaxFontSize), "{0:0} px")));
        Dress(this, page);

        // The area can change while the page is open (the translation loop places and follows it).
        Loaded += (_, _) =>
        {
            // Subscribing here and removing the handlers in Unloaded means the events redraw the
            // page only while it is shown.
            DialogueAreaStore.Changed += OnAreaChanged;
            UiLanguage.Changed += OnLanguageChanged;
            ShowRegion();
            ShowCaptureStatus();
            // The preview is started and not awaited, so loading the page does not wait for a
            // screen capture.
            _ = ShowPreviewAsync();
        };
        Unloaded += (_, _) =>
        {
            DialogueAreaStore.Changed -= OnAreaChanged;
            UiLanguage.Changed -= OnLanguageChanged;
        };
    }

    /// <summary>
    /// Tags are compared case-insensitively. A null tag, such as an unsaved language, matches
    /// nothing, and the result is null.
    /// </summary>
    private static ComboBoxItem? Item(ComboBox box, string? tag) =>
        box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals((string)i.Tag, tag, StringComparison.OrdinalIgnoreCase));

    private string L(string key, string fallback) => TryFindResource(key) as string ?? fallback;

    private void PickGame(string id)
    {
        // The game is saved first, because ShowRestartNote and FillLanguages both read it back
        // from Config.
        Config.Set("Game", id);
        NavRail.UseGameAccent(_owner.Rail, id);
        ShowRestartNote();
        FillLanguages();
    }

    /// <summary>Translation keeps the game this run loaded until a restart.</summary>
    private void ShowRestartNote() =>
        _restartNote.Visibility = GameSwitchHold.AwaitsRestart(App.LoadedGame, Config.Get("Game", "Genshin"))
            ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The languages the chosen game is translated into; the saved one stays picked while the game lists it.</summary>
    private void FillLanguages()
    {
        _languages.Items.Clear();
        // An unknown game, or one without translation targets, leaves the list empty with nothing
        // selected.
        foreach (var code in GameRegistry.Current.Find(Config.Get("Game", "Genshin"))?.Translation?.Targets ?? [])
            _languages.Items.Add(new ComboBoxItem { Tag = code, Content = LanguageName(code) });
        // For example, a saved "ja" that the new game does not list falls back to the first listed
        // code.
        _languages.SelectedItem = Item(_languages, Config.Get<string>(LanguageKey)) ?? _languages.Items.OfType<ComboBoxItem>().FirstOrDefault();
    }

    private static string LanguageName(string code)
    {
        try
        {
            // The native name is capitalized with the language's own casing rules. For example,
            // "es" gives "español", shown as "Español".
            var name = CultureInfo.GetCultureInfo(code).NativeName;
            return char.ToUpper(name[0], CultureInfo.GetCultureInfo(code)) + name[1..];
        }
        catch (CultureNotFoundException)
        {
            // A code .NET does not know is shown as it stands.
            return code;
        }
    }

    /// <summary>The window steps aside while the player draws the area over the game.</summary>
    private void PickRegion()
    {
        // The state is kept so that the finally block can bring the window back as it was, even if
        // picking throws.
        var state = _owner.WindowState;
        _owner.WindowState = WindowState.Minimized;
        string? region;
        try
        {
            region = RegionPicker.Pick();
        }
        finally
        {
            _owner.WindowState = state;
            _owner.Activate();
        }
        // A null region means no area was drawn, and the stored area stays as it is.
        if (region is not null)
            DialogueAreaStore.CommitDrawing(region);
    }

    /// <summary>
    /// The store can change from the translation loop, so the redraw is queued on the page's
    /// dispatcher.
    /// </summary>
    private void OnAreaChanged(AreaChange change) => Dispatcher.BeginInvoke(() =>
    {
        ShowRegion();
        _ = ShowPreviewAsync();
    });

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // The language change alters the resource strings that L reads, so the text-bearing parts
        // are redrawn.
        ShowRegion();
        ShowCaptureStatus();
        _ = ShowPreviewAsync();
    }

    private void ShowRegion()
    {
        // The format places width and height first. For example, X 100, Y 800, width 1200 and
        // height 200 give "1200×200 px at 100, 800". A region that cannot be parsed shows the none
        // message.
        _region.Text = DialogueArea.Parse(DialogueAreaStore.Region) is { } r
            ? string.Format(CultureInfo.CurrentCulture, L("game_Region_Format", "{2}×{3} px at {0}, {1}"), r.X, r.Y, r.Width, r.Height)
            : L("game_Region_None", "No area yet. Pick one, or let Kaption place it.");
        var mode = DialogueAreaStore.Mode;
        _auto.IsChecked = mode == DialogueAreaMode.Auto;
        _hand.IsChecked = mode == DialogueAreaMode.Hand;
        _exact.IsChecked = mode == DialogueAreaMode.Exact;
        // The note explaining automatic placement shows only in Auto mode.
        _autoNote.Visibility = mode == DialogueAreaMode.Auto ? Visibility.Visible : Visibility.Collapsed;
        _widened.Visibility = DialogueAreaStore.IsWidened ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The area on its monitor, as the screen shows it now, with this window left out of the picture.</summary>
    private async Task ShowPreviewAsync()
    {
        // The area is outlined in the accent brush, or in white when the theme has none.
        var shot = await RegionPreview.CaptureAsync(_owner, DialogueAreaStore.Region, TryFindResource("AccentBrush") as Brush ?? Brushes.White);
        _preview.Source = shot?.Image;
        // The image hides when there is no shot or the shot has no image. The monitor line empties
        // only when there is no shot.
        _preview.Visibility = shot?.Image is null ? Visibility.Collapsed : Visibility.Visible;
        _monitor.Text = shot is null ? string.Empty : string.Format(CultureInfo.CurrentCulture,
            L("shell_Region_Monitor_Format", "Monitor {0} · {1}×{2}"), shot.MonitorNumber, shot.MonitorWidth, shot.MonitorHeight);
    }

    /// <summary>Saves the choice and asks Windows to hide or show the overlay at once, reporting its answer.</summary>
    private void ShowInRecordings(bool on)
    {
        // The choice is saved before asking Windows, so ShowCaptureStatus below reads the new
        // value.
        Config.Set(CaptureVisibility.ShowInRecordingsKey, on);
        // Without a MainWindow, a zero handle is passed to the capture calls.
        var overlay = Application.Current.MainWindow is MainWindow window ? new WindowInteropHelper(window).Handle : IntPtr.Zero;
        // Hiding records Hidden or Refused from the exclude call. Showing lets CaptureVisibility
        // merge the include result with the previous answer.
        HideAnswer = CaptureVisibility.AsksWindowsToHide(on)
            ? MainWindow.TryExcludeFromCapture(overlay) ? WindowsHideAnswer.Hidden : WindowsHideAnswer.Refused
            : CaptureVisibility.AfterAskingToShow(MainWindow.TryIncludeInCapture(overlay), HideAnswer);
        ShowCaptureStatus();
    }

    private void ShowCaptureStatus()
    {
        var status = CaptureVisibility.Status(CaptureVisibility.ShowInRecordings, HideAnswer);
        // A status with no resource key leaves the line empty.
        _captureStatus.Text = CaptureVisibility.StatusKey(status) is { } key ? L(key, CaptureVisibility.StatusFallback(status)) : string.Empty;
    }

    private static RadioButton Placement(string key, SubtitlePlacement placement)
    {
        // The placement is stored as its enum name. The button starts checked when it matches the
        // current placement.
        var choice = Choice("placement", key, () => Config.Set(CaptureVisibility.PlacementKey, placement.ToString()));
        choice.IsChecked = CaptureVisibility.Placement == placement;
        return choice;
    }

    /// <summary>An option bound both ways to one of the view model's flags.</summary>
    private static RadioButton Bound(RadioButton choice, object vm, string flag)
    {
        // The binding is two-way, so clicking the option sets the flag, and a flag changed in the
        // view model checks the option.
        choice.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(flag) { Source = vm, Mode = BindingMode.TwoWay });
        return choice;
    }

    /// <summary>A whole-number slider bound both ways to one of the view model's values.</summary>
    private static Slider Bound(object vm, string value, int min, int max)
    {
        // The slider keeps its value between min and max. TickFrequency only spaces the ticks, and
        // the row labels round what is shown.
        var slider = new Slider { Minimum = min, Maximum = max, TickFrequency = 1 };
        slider.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new Binding(value) { Source = vm, Mode = BindingMode.TwoWay });
        return slider;
    }
}
