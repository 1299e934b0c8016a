using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// Header typography that a plain <c>TextBlock</c> cannot give: the eyebrow style (tracked
/// letters, all caps) is produced by transforming the text whenever the eyebrow is set. Because
/// the displayed text is transformed, the source string is kept as the automation name.
/// </summary>
public static class Typo
{
    /// <summary>The eyebrow text; set as an attached property so the transform runs when it changes.</summary>
    public static readonly DependencyProperty EyebrowProperty = DependencyProperty.RegisterAttached(
        "Eyebrow", typeof(string), typeof(Typo), new PropertyMetadata(null, OnEyebrowChanged));

    /// <summary>Reads the eyebrow applied by <see cref="SetEyebrow"/>.</summary>
    public static string GetEyebrow(DependencyObject d) => (string)d.GetValue(EyebrowProperty);

    /// <summary>Sets the eyebrow text, which is then tracked and uppercased by <see cref="OnEyebrowChanged"/>.</summary>
    public static void SetEyebrow(DependencyObject d, string value) => d.SetValue(EyebrowProperty, value);

    /// <summary>
    /// Applies the spacing/casing transform when the eyebrow is set. The display text becomes
    /// the letter-spaced uppercase version; the automation name keeps the plain original.
    /// </summary>
    private static void OnEyebrowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb) return;
        var plain = e.NewValue as string ?? string.Empty;
        tb.Text = Track(plain, CultureInfo.CurrentUICulture);
        AutomationProperties.SetName(tb, plain);
    }

    /// <summary>
    /// Uppercases the text and spaces it out: a hair space between adjacent letters, and each run
    /// of whitespace collapsed into a single en space. Leading and trailing gaps are dropped.
    /// </summary>
    public static string Track(string text, CultureInfo culture)
    {
        // Null becomes an empty string, so Text is never set to null.
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        // Casing follows the given culture, so culture-specific uppercase rules apply.
        var upper = text.ToUpper(culture);
        var sb = new StringBuilder(upper.Length * 2);
        for (var i = 0; i < upper.Length; i++)
        {
            // Whitespace itself is never copied; leading whitespace adds nothing because the
            // builder is still empty.
            if (char.IsWhiteSpace(upper[i]))
            {
                // One en space per whitespace run, never at the start.
                if (sb.Length > 0 && sb[^1] is not '\u2002')
                    sb.Append('\u2002');
                continue;
            }
            sb.Append(upper[i]);
            // A hair space only between two non-whitespace characters.
            if (i < upper.Length - 1 && !char.IsWhiteSpace(upper[i + 1]))
                sb.Append('\u200A');
        }
        // Example: "  new  game " gives N,hair,E,hair,W,en,G,hair,A,hair,M,hair,E; the trim
        // removes the en space left by the trailing blank.
        return sb.ToString().TrimEnd('\u2002');
    }
}
