/*
 * Gives a TextBlock its text from a resource key set through the attached Key property. The text
 * is first set to a readable guess built from the key. A private attached property is then bound
 * to the dynamic resource of that name, and whenever that resource resolves to a non-empty string,
 * it replaces the text.
 */
using System.Windows;
using System.Windows.Controls;
using GI_Subtitles;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// Locale-bound text for TextBlocks built from data templates.
    /// </summary>
    public static class Loc
    {
        public static readonly DependencyProperty KeyProperty =
            DependencyProperty.RegisterAttached(
                "Key",
                typeof(string),
                typeof(Loc),
                new PropertyMetadata(null, OnKeyChanged));

        // Receives the dynamic resource looked up under the key.
        private static readonly DependencyProperty ResolvedProperty =
            DependencyProperty.RegisterAttached(
                "Resolved",
                typeof(object),
                typeof(Loc),
                new PropertyMetadata(null, OnResolvedChanged));

        public static string GetKey(DependencyObject d) =>
            (string)d.GetValue(KeyProperty);

        public static void SetKey(DependencyObject d, string value) =>
            d.SetValue(KeyProperty, value);

        private static void OnKeyChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBlock textBlock)
            {
                return;
            }

            var key = e.NewValue as string;
            // Setting the fallback first means the block shows something even when no resource has
            // that key.
            textBlock.Text = Fallback(key);

            if (string.IsNullOrEmpty(key))
            {
                textBlock.ClearValue(ResolvedProperty);
                return;
            }

            // This is a dynamic reference, so replacing the resource later updates the text
            // through OnResolvedChanged.
            textBlock.SetResourceReference(ResolvedProperty, key);
        }

        private static void OnResolvedChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBlock textBlock)
            {
                return;
            }

            // A missing, non-string or empty resource leaves the current text in place.
            if (e.NewValue is string resolved && resolved.Length > 0)
            {
                textBlock.Text = resolved;
            }
        }

        internal static string Fallback(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }

            // Example: "menu_open_file" gives "File", while a key ending in an underscore is
            // returned unchanged.
            var underscore = key.LastIndexOf('_');
            var last = underscore < 0 ? key : key.Substring(underscore + 1);
            return last.Length == 0
                ? key
                : char.ToUpperInvariant(last[0]) + last.Substring(1);
        }
    }
}
