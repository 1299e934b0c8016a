using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Rendering;
using GI_Subtitles.Themes;
using static GI_Subtitles.Views.Shell.PageParts;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// The look page: the subtitles' style over a picture of the game's frame, at true size, its presets and
/// knobs, and the window theme and language. Each change is saved and put on the overlay at once.
/// </summary>
public sealed class LookPage : ScrollViewer
{
    private OverlayStyle _style = OverlayStyle.FromConfig();
    private readonly SubtitlePreview _preview = new() { HorizontalAlignment = HorizontalAlignment.Left };
    private readonly SubtitleTrueSize _trueSize = new() { Margin = new Thickness(0, 12, 0, 0), MaxWidth = SubtitlePreview.FrameWidth };
    private readonly List<(OverlayPreset Preset, Button Tile, PresetSwatch Swatch)> _presets = new();
    private readonly Slider _size = new() { Minimum = OverlayStyle.MinSize, Maximum = OverlayStyle.MaxSize, TickFrequency = 1 };
    private readonly Slider _opacity = new() { Minimum = 0, Maximum = 100, TickFrequency = 1 };
    private readonly Slider _pad = new() { Minimum = OverlayStyle.MinPad, Maximum = OverlayStyle.MaxPad, TickFrequency = 2 };
    private readonly Slider _outline = new() { Minimum = 0, Maximum = 4, TickFrequency = 0.25 };
    private readonly Slider _spacing = new() { Minimum = -0.05, Maximum = 0.12, TickFrequency = 0.01 };
    private readonly ComboBox _font = new() { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly CheckBox _darken, _mark;
    private readonly RadioButton _themeAuto, _themeLight, _themeDark, _english, _polish;
    private readonly TextBlock _highContrast = Text("look_Theme_HighContrast", muted: true);
    /// <summary>True while the controls are set from the style, so their events save nothing.</summary>
    private bool _showing;

    public LookPage()
    {
        _preview.PositionChanged += (v, h) => Change(_style with { PadVertical = v, PadHorizontal = h }, controls: true);

        var presets = new WrapPanel();
        foreach (OverlayPreset preset in Enum.GetValues(typeof(OverlayPreset)))
        {
            var swatch = new PresetSwatch { Preset = preset, Width = 150 };
            var tile = new Button { Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(4), BorderThickness = new Thickness(2) };
            tile.SetResourceReference(StyleProperty, "SecondaryButton");
            tile.Content = new StackPanel { Children = { swatch, Text("look_Preset_" + preset) } };
            // The Cinema preset snugs the pads to the card the preset gives.
            tile.Click += (_, _) => Change(_style.WithPreset(preset, SubtitleCard.ReferenceHeight(_style.WithPreset(preset))), controls: true);
            _presets.Add((preset, tile, swatch));
            presets.Children.Add(tile);
        }

        foreach (var family in OverlayFonts.Bundled.Concat(Fonts.SystemFontFamilies.Select(f => f.Source).Order()).Distinct())
            _font.Items.Add(new ComboBoxItem { Content = family, Tag = family, FontFamily = OverlayFonts.Resolve(family) });
        _font.SelectionChanged += (_, _) => { if (_font.SelectedItem is ComboBoxItem { Tag: string family }) Change(_style with { FontFamily = family }); };
        _size.ValueChanged += (_, e) => Change(_style with { Size = (int)Math.Round(e.NewValue) });
        _opacity.ValueChanged += (_, e) => Change(_style with { BackgroundOpacity = (int)Math.Round(e.NewValue * 2.55) });
        _pad.ValueChanged += (_, e) => Change(_style with { PadVertical = (int)Math.Round(e.NewValue) });
        _outline.ValueChanged += (_, e) => Change(_style with { Outline = e.NewValue });
        _spacing.ValueChanged += (_, e) => Change(_style with { LetterSpacing = Math.Round(e.NewValue, 3) });
        _darken = Toggle("look_AutoDarken", _style.AutoDarken, on => Change(_style with { AutoDarken = on }));
        _mark = Toggle("look_Mark", _style.Mark, on => Change(_style with { Mark = on }));

        var knobs = new StackPanel
        {
            Children =
            {
                SliderRow("look_Size", _size, "{0:0} px"),
                SliderRow("look_Opacity", _opacity, "{0:0} %"),
                SliderRow("look_Pad", _pad, "{0:0} px"),
                SliderRow("look_Outline", _outline, "{0:0.##} px", "look_Outline_None"),
                SliderRow("look_Spacing", _spacing, "{0:+0.00;-0.00;0} em"),
                Text("look_Font"), _font,
                _darken, _mark,
                Button("look_Reset", Reset),
            },
        };

        _themeAuto = Choice("theme", "look_Theme_Auto", () => ThemeService.SetPreference(ThemePreference.Auto));
        _themeLight = Choice("theme", "look_Theme_Light", () => ThemeService.SetPreference(ThemePreference.Light));
        _themeDark = Choice("theme", "look_Theme_Dark", () => ThemeService.SetPreference(ThemePreference.Dark));
        _english = Choice("language", "look_Language_English", () => UiLanguage.Apply(UiLanguage.English));
        _polish = Choice("language", "look_Language_Polish", () => UiLanguage.Apply(UiLanguage.Polish));

        var page = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        page.Children.Add(Section("look_Title", null, Text("look_Lead", muted: true),
            new SideOrBelowPanel { Children = { new StackPanel { Children = { _preview, _trueSize } }, knobs } }));
        page.Children.Add(Section("look_Presets_Title", null, presets));
        page.Children.Add(Section("look_Theme_Title", null, Line(_themeAuto, _themeLight, _themeDark), _highContrast));
        page.Children.Add(Section("look_Language_Title", null, Line(_english, _polish)));
        Dress(this, page);
        ShowControls();
        ShowLook();

        Loaded += (_, _) =>
        {
            DialogueAreaStore.Changed += OnAreaChanged;
            UiLanguage.Changed += OnLanguageChanged;
            ThemeService.ThemeChanged += OnThemeChanged;
            ShowScene();
            ShowChoices();
        };
        Unloaded += (_, _) =>
        {
            DialogueAreaStore.Changed -= OnAreaChanged;
            UiLanguage.Changed -= OnLanguageChanged;
            ThemeService.ThemeChanged -= OnThemeChanged;
        };
    }

    /// <summary>Saves what moved, and shows the new style on the previews and the overlay.</summary>
    private void Change(OverlayStyle next, bool controls = false)
    {
        if (_showing) return;
        next.Save(_style);
        _style = next;
        if (controls) ShowControls();
        ShowLook();
    }

    /// <summary>Drops the saved style, so the overlay is back on its defaults.</summary>
    private void Reset()
    {
        OverlayStyle.ResetConfig();
        _style = OverlayStyle.FromConfig();
        ShowControls();
        ShowLook();
    }

    private void ShowControls()
    {
        _showing = true;
        _size.Value = _style.Size;
        _opacity.Value = Math.Round(_style.BackgroundOpacity / 2.55);
        _pad.Value = _style.PadVertical ?? _preview.DefaultPad;
        _outline.Value = _style.Outline;
        _spacing.Value = _style.LetterSpacing;
        _font.SelectedItem = _font.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals((string)i.Tag, _style.FontFamily, StringComparison.OrdinalIgnoreCase));
        _darken.IsChecked = _style.AutoDarken;
        _mark.IsChecked = _style.Mark;
        _showing = false;
    }

    private void ShowLook()
    {
        _preview.Look = _style;
        _trueSize.Look = _style;
        var matching = _style.MatchingPreset();
        foreach (var (preset, tile, swatch) in _presets)
        {
            swatch.Face = _style.FontFamily;
            if (preset == matching) tile.SetResourceReference(BorderBrushProperty, "AccentBrush");
            else tile.SetResourceReference(BorderBrushProperty, "HairlineBrush");
        }
        (Application.Current?.MainWindow as MainWindow)?.Card.ApplyStyle(_style);
    }

    /// <summary>The game's frame the preview draws: the saved area on its monitor, or the game's own layout.</summary>
    private void ShowScene()
    {
        var game = Config.Get("Game", "Genshin");
        var region = DialogueAreaStore.Region;
        var scale = DialogueArea.Parse(region) is { } r
            ? MainWindow.GetScaleForScreen(System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(r.X + r.Width / 2, r.Y + r.Height / 2)))
            : 1;
        var scene = LookGeometry.Compute(region, scale, game, LookGeometry.FindGameWindow(game),
            (key, fallback) => TryFindResource(key) as string ?? fallback);
        _preview.DefaultPad = GameRegionProfile.Get(game).SubtitlePadVertical;
        _preview.Scene = scene;
        _preview.TextWidth = LookGeometry.TextWidth(scene, 0);
    }

    private void ShowChoices()
    {
        _themeAuto.IsChecked = ThemeService.Preference == ThemePreference.Auto;
        _themeLight.IsChecked = ThemeService.Preference == ThemePreference.Light;
        _themeDark.IsChecked = ThemeService.Preference == ThemePreference.Dark;
        _highContrast.Visibility = ThemeService.Current == AppTheme.HighContrast ? Visibility.Visible : Visibility.Collapsed;
        _english.IsChecked = UiLanguage.Current == UiLanguage.English;
        _polish.IsChecked = UiLanguage.Current == UiLanguage.Polish;
    }

    private void OnAreaChanged(AreaChange change) => Dispatcher.BeginInvoke(ShowScene);

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        ShowScene();
        ShowChoices();
    }

    private void OnThemeChanged(object? sender, EventArgs e) => ShowChoices();
}
