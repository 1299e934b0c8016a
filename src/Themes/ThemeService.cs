using System;
using System.Windows;
using System.Windows.Media;
using static GI_Subtitles.Common.Logger;
using GI_Subtitles.Core.Config;
using Microsoft.Win32;

namespace GI_Subtitles.Themes;

/// <summary>
/// Chooses the app's color theme and keeps it current.
///
/// <para>
/// The chosen palette dictionary is slotted into the application merges by <see cref="ApplyTo"/>,
/// so the single place a theme is chosen is that dictionary.
/// </para>
///
/// <para>
/// Three inputs are combined in <see cref="Resolve"/>, highest priority first:
/// the Windows high-contrast flag, the user's saved choice, and the Windows "AppsUseLightTheme"
/// flag; Auto defers to the OS flag.
/// </para>
/// </summary>
public static class ThemeService
{
    /// <summary>Configuration key: the user's choice, stored as enum text.</summary>
    public const string ConfigKey = "Appearance.Theme";
    /// <summary>The per-user Windows key that selects app theme; a missing value means dark.</summary>
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    /// <summary>Key that marks a dictionary as the runtime-built high-contrast palette.</summary>
    private const string HighContrastMarker = "Kaption_HighContrastPalette";

    private static ResourceDictionary _dark, _light;
    private static bool _listening;
    private static ResourceDictionary _highContrast;
    private static string _highContrastColours;

    /// <summary>The user's stored preference — <see cref="ThemePreference.Auto"/> unless they chose otherwise.</summary>
    public static ThemePreference Preference { get; private set; }

    /// <summary>The theme currently applied. <see cref="ThemeChanged"/> fires only when this value changes.</summary>
    public static AppTheme Current { get; private set; }

    /// <summary>True for <see cref="AppTheme.Dark"/> and High Contrast alike — anything but light.</summary>
    public static bool IsDark => Current != AppTheme.Light;

    /// <summary>Raised after the applied theme changes, for values that do not come from the palette dictionary.</summary>
    public static event EventHandler ThemeChanged;

    /// <summary>
    /// Reads the stored preference, applies the resolved theme and starts following system
    /// changes (theme flags, colors, accessibility, high contrast). Call once at startup, after
    /// <see cref="Application.Current"/> is set and before the main window is created.
    /// </summary>
    public static void Initialize()
    {
        Preference = Parse(Config.Get<string>(ConfigKey));
        // The tokens must be in the app merges before the palette merges above them, so fallback
        // colors resolve whenever a palette is missing a key.
        if (Application.Current != null)
            GameLook.AddMissingTokens(Application.Current.Resources);
        Refresh();
        // The guard keeps repeated calls from subscribing twice; the static lambda below cannot be
        // unsubscribed.
        if (_listening)
            return;
        _listening = true;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        // A high-contrast toggle can reach Refresh both here and through the Accessibility
        // category; that is harmless because ThemeChanged fires only on an actual change.
        SystemParameters.StaticPropertyChanged += static (_, e) => { if (e.PropertyName == nameof(SystemParameters.HighContrast)) Refresh(); };
    }

    /// <summary>Stores the user's choice and applies it.</summary>
    public static void SetPreference(ThemePreference preference)
    {
        Preference = preference;
        Config.Set(ConfigKey, preference.ToString());
        Refresh();
    }

    /// <summary>Parses a stored preference case-insensitively; unknown or corrupt values give <see cref="ThemePreference.Auto"/>.</summary>
    public static ThemePreference Parse(string value) =>
        Enum.TryParse<ThemePreference>(value, true, out var preference) && Enum.IsDefined(preference)
            ? preference
            : ThemePreference.Auto;

    /// <summary>Pure: the theme for a preference, the Windows app-theme flag and the high-contrast flag.</summary>
    public static AppTheme Resolve(ThemePreference preference, bool? windowsAppsUseLight, bool highContrast)
    {
        // High contrast overrides even an explicit Light or Dark choice.
        if (highContrast)
            return AppTheme.HighContrast;
        // Under Auto, a missing or unreadable OS flag (null) resolves to Dark.
        return preference switch
        {
            ThemePreference.Dark => AppTheme.Dark,
            ThemePreference.Light => AppTheme.Light,
            _ => windowsAppsUseLight == true ? AppTheme.Light : AppTheme.Dark,
        };
    }

    /// <summary>Reads the Windows "AppsUseLightTheme" flag; null when it is missing or unreadable.</summary>
    public static bool? ReadWindowsAppsUseLightTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // The flag is a DWORD read as int; any other type, like a missing value, yields null.
            return key?.GetValue("AppsUseLightTheme") is int value ? value != 0 : null;
        }
        catch (Exception ex)
        {
            Log.Warn($"ThemeService: reading the Windows app theme failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Loads a palette and completes it with the per-game keys.</summary>
    public static ResourceDictionary LoadPalette(bool dark) =>
        GameLook.AddMissingPaletteKeys(new ResourceDictionary { Source = PaletteUri(dark) }, dark);

    /// <summary>The pack URI of the dark or light palette.</summary>
    public static Uri PaletteUri(bool dark) =>
        new Uri("pack://application:,,,/Themes/Palette." + (dark ? "Dark" : "Light") + ".xaml", UriKind.Absolute);

    /// <summary>Whether a merged dictionary is a theme palette (a palette file or the high-contrast palette).</summary>
    public static bool IsPalette(ResourceDictionary d) =>
        d?.Source?.OriginalString.Contains("Themes/Palette.", StringComparison.OrdinalIgnoreCase) == true
        || (d != null && d.Contains(HighContrastMarker));

    /// <summary>
    /// Replaces the palette in <paramref name="resources"/>' merges with <paramref name="palette"/>;
    /// when there is none yet, inserts it right after the last tokens dictionary (or first).
    /// </summary>
    public static void ApplyTo(ResourceDictionary resources, ResourceDictionary palette)
    {
        var merged = resources.MergedDictionaries;
        for (var i = 0; i < merged.Count; i++)
        {
            // Only the first palette found is replaced; the loop returns without looking further.
            if (!IsPalette(merged[i]))
                continue;
            // Skipping the reassignment of the same instance avoids a needless collection change.
            if (!ReferenceEquals(merged[i], palette))
                merged[i] = palette;
            return;
        }
        // Later merged dictionaries win on lookup, so placing the palette after Tokens.xaml lets
        // it override the tokens; with no tokens dictionary it goes first.
        var index = 0;
        for (var i = 0; i < merged.Count; i++)
        {
            if (merged[i].Source?.OriginalString.Contains("Tokens.xaml", StringComparison.OrdinalIgnoreCase) ?? false)
                index = i + 1;
        }
        merged.Insert(index, palette);
    }

    /// <summary>Resolves and applies the current theme on the UI thread; raises <see cref="ThemeChanged"/> when it changed.</summary>
    public static void Refresh()
    {
        var app = Application.Current;
        if (app == null)
            return;
        // System events can arrive off the UI thread, and application resources must be changed on
        // it, so the call is re-posted.
        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(new Action(Refresh));
            return;
        }
        var theme = Resolve(Preference, ReadWindowsAppsUseLightTheme(), SystemParameters.HighContrast);
        // Palettes are loaded once and cached; high contrast takes its keys from the light
        // palette, so a key the light palette lacks is absent in high contrast too.
        var palette = theme switch
        {
            AppTheme.Light => _light ??= LoadPalette(false),
            AppTheme.HighContrast => HighContrastPalette(_light ??= LoadPalette(false)),
            _ => _dark ??= LoadPalette(true),
        };
        // Compared before applying: a failed apply returns below, leaving Current at the old theme
        // and raising no event, so the next Refresh retries.
        var changed = theme != Current;
        try
        {
            ApplyTo(app.Resources, palette);
        }
        catch (Exception ex)
        {
            Log.Error($"ThemeService: applying the {theme} palette failed: {ex}");
            return;
        }
        Current = theme;
        if (!changed)
            return;
        Log.Info($"Theme: {theme} (preference {Preference}).");
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>The high-contrast palette for the current system colors; rebuilt only when those colors change.</summary>
    public static ResourceDictionary HighContrastPalette(ResourceDictionary template)
    {
        // The cache key is the text of the seven system colors the mapping uses, so switching
        // between high-contrast schemes rebuilds the palette.
        var colours = string.Join(",",
            SystemColors.WindowColor,
            SystemColors.WindowTextColor,
            SystemColors.HighlightColor,
            SystemColors.HighlightTextColor,
            SystemColors.HotTrackColor,
            SystemColors.GrayTextColor,
            SystemColors.InfoColor);
        if (_highContrast == null || colours != _highContrastColours)
        {
            _highContrast = BuildHighContrastPalette(template);
            _highContrastColours = colours;
        }
        return _highContrast;
    }

    /// <summary>Recolors every string key of <paramref name="template"/> with a system color; keys ending in "Color" get colors, others brushes.</summary>
    public static ResourceDictionary BuildHighContrastPalette(ResourceDictionary template)
    {
        // The marker lets IsPalette recognize this dictionary, which has no Source URI, so ApplyTo
        // replaces it on the next switch.
        var palette = new ResourceDictionary { [HighContrastMarker] = true };
        foreach (var key in template.Keys)
        {
            // Keys that are not strings, such as type-keyed styles, are not carried over.
            if (key is not string name)
                continue;
            var color = HighContrastColorFor(name);
            // Example: "AccentColor" gets a Color and "AccentBrush" a SolidColorBrush.
            if (name.EndsWith("Color", StringComparison.Ordinal))
                palette[name] = color;
            else
                palette[name] = new SolidColorBrush(color);
        }
        return palette;
    }

    /// <summary>The system color a palette key maps to in high contrast.</summary>
    public static Color HighContrastColorFor(string key)
    {
        // Both words are removed wherever they occur, e.g. "RailIndicatorGenshinBrush" becomes
        // "RailIndicatorGenshin".
        var token = key.Replace("Brush", "").Replace("Color", "");
        // Checked before the Text prefix rule below, which would otherwise give this token the
        // window text color.
        if (token == "TextOnAccent")
            return SystemColors.HighlightTextColor;
        if (token.StartsWith("AccentFill", StringComparison.Ordinal)
            || token is "Accent" or "AccentHover" or "AccentPressed" or "FocusRing" or "BorderFocus"
            || token.StartsWith("RailIndicator", StringComparison.Ordinal))
            return SystemColors.HighlightColor;
        // Names like "ErrorLight" skip this rule and fall through to the later ones.
        if (token == "AccentText"
            || (token.StartsWith("Error", StringComparison.Ordinal) && !token.EndsWith("Light", StringComparison.Ordinal))
            || token is "Warn" or "Info" or "Success" or "Debug")
            return SystemColors.HotTrackColor;
        if (token.StartsWith("Text", StringComparison.Ordinal) || token == "TooltipText")
            return token == "TextDisabled" ? SystemColors.GrayTextColor : SystemColors.WindowTextColor;
        if (token.Contains("Border", StringComparison.Ordinal)
            || token is "Hairline" or "Divider" or "ScrollThumb" or "ScrollThumbHover"
            || token is "OverlayBorder" or "ElevationBorder" or "WindowBorder")
            return SystemColors.WindowTextColor;
        if (token == "TooltipBg")
            return SystemColors.InfoColor;
        if (token is "CaptionHover" or "CaptionCloseHover")
            return SystemColors.HighlightColor;
        // Backgrounds and any unrecognized key use the window color.
        return SystemColors.WindowColor;
    }

    /// <summary>Re-resolves the theme when accessibility, color or general settings change.</summary>
    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Other categories are ignored, so unrelated setting changes do not re-read the registry.
        if (e.Category is UserPreferenceCategory.Accessibility or UserPreferenceCategory.Color or UserPreferenceCategory.General)
            Refresh();
    }
}
