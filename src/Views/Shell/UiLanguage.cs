using System.Windows;
using static GI_Subtitles.Common.Logger;
using GI_Subtitles.Core.Config;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// The app's UI language: Polish or English. Any culture other than Polish falls back to
/// English.
/// </summary>
public static class UiLanguage
{
    /// <summary>The Polish UI culture tag.</summary>
    public const string Polish = "pl-PL";
    /// <summary>The English UI culture tag, used for anything that is not Polish.</summary>
    public const string English = "en-US";

    /// <summary>Raised after the UI language changes so open windows can re-fetch their localized resources.</summary>
    public static event System.EventHandler Changed;

    /// <summary>Pure: which stable UI language a Windows UI-language tag selects.</summary>
    public static string FromWindows(string windowsDisplayLanguage) =>
        windowsDisplayLanguage != null &&
        windowsDisplayLanguage.StartsWith("pl", System.StringComparison.OrdinalIgnoreCase)
            ? Polish : English;

    /// <summary>
    /// Coerces a culture into one the app has strings for: <see cref="Polish"/> when it matches
    /// that tag (case-insensitively), <see cref="English"/> otherwise.
    /// </summary>
    public static string Normalize(string culture) =>
        string.Equals(culture, Polish, System.StringComparison.OrdinalIgnoreCase) ? Polish : English;

    /// <summary>The stored UI language (config key), normalized to a supported culture.</summary>
    public static string Current => Normalize(Config.Get<string>("UILang"));

    /// <summary>
    /// Applies a UI language: stores it, sets the default thread cultures, swaps the Strings merged
    /// dictionaries on the running app (the English one, plus the Polish one for Polish) and raises
    /// <see cref="Changed"/> so windows re-fetch through <c>DynamicResource</c> keys. Failures while
    /// switching are logged.
    /// </summary>
    public static void Apply(string culture)
    {
        // Only the exact tag counts as Polish, so a bare "pl" becomes English here, while
        // FromWindows accepts any tag starting with "pl".
        var selected = Normalize(culture);
        // Stored before the application check, so Current reflects the choice even when no
        // application is running.
        Config.Set("UILang", selected);
        var app = Application.Current;
        if (app == null) return;
        try
        {
            var info = new System.Globalization.CultureInfo(selected);
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = info;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = info;
            var merged = app.Resources.MergedDictionaries;
            // Remove only the generated Strings dictionaries - identified by their source URI —
            // never a member's declared key, which can collide and would wipe an unrelated resource.
            foreach (var existing in System.Linq.Enumerable.ToList(System.Linq.Enumerable
                         .Where(merged, d => d.Source != null && d.Source.OriginalString.Contains("Resources/Strings"))))
                merged.Remove(existing);
            // English is always merged first and Polish after it, so Polish entries override
            // English ones and keys missing from the Polish file still resolve to English.
            merged.Add(new ResourceDictionary
                    { Source = new System.Uri("pack://application:,,,/Resources/Strings.en-US.xaml", System.UriKind.Absolute) });
            if (selected == Polish)
                merged.Add(new ResourceDictionary
                    { Source = new System.Uri("pack://application:,,,/Resources/Strings.pl-PL.xaml", System.UriKind.Absolute) });
        }
        catch (System.Exception ex)
        {
            // Errors inside the switch are logged, not rethrown, and the stored choice stays as
            // set above.
            Log.Warn($"UiLanguage: switching to {selected} failed: {ex.Message}");
        }
        // Raised even after a failed switch, so listeners re-read whatever dictionaries are merged
        // now.
        Changed?.Invoke(null, System.EventArgs.Empty);
    }
}
