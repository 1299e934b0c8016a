/*
 * Turns WPF access-key label text into display text by dropping the first single underscore marker
 * and collapsing doubled underscores to one; binding back does nothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GI_Subtitles.Views.Shell;

public sealed class AccessKeyTextConverter : IValueConverter
{
    public static string? Strip(string? s)
    {
        if (string.IsNullOrEmpty(s)) return s;

        var i = s.IndexOf('_');
        while (i >= 0 && i + 1 < s.Length && s[i + 1] == '_') i = s.IndexOf('_', i + 2);
        return i >= 0 ? s.Remove(i, 1).Replace("__", "_") : s.Replace("__", "_");
    }

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Strip(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
