using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// The few pieces the settings pages are built from. Texts follow their Strings key through a resource
/// reference, and colours follow the palette, so a language or theme switch repaints a page in place. The dashboard,
/// help and onboarding take texts already looked up (Column, Heading, Para, Row, Act).
/// </summary>
internal static class PageParts
{
    /// <summary>Makes <paramref name="page"/> a scrolling page in the palette's colours around <paramref name="content"/>.</summary>
    public static void Dress(ScrollViewer page, UIElement content)
    {
        page.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        page.Padding = new Thickness(28, 20, 28, 28);
        page.SetResourceReference(Control.BackgroundProperty, "BgBrush");
        page.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        page.Content = content;
    }

    /// <summary>A wrapping text that follows the Strings key; with an empty key the page writes the text itself.</summary>
    public static TextBlock Text(string key, bool muted = false)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        if (key.Length > 0) text.SetResourceReference(TextBlock.TextProperty, key);
        if (muted) text.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        return text;
    }

    /// <summary>A section: its heading and parts, named for a deep link (<see cref="SettingsNavigation"/>) when it has one.</summary>
    public static StackPanel Section(string titleKey, string? name, params UIElement[] parts)
    {
        var heading = Text(titleKey);
        heading.FontSize = 18;
        heading.FontWeight = FontWeights.SemiBold;
        heading.Margin = new Thickness(0, 0, 0, 8);
        var section = new StackPanel { Margin = new Thickness(0, 0, 0, 28) };
        if (name is not null) section.Name = name;
        section.Children.Add(heading);
        foreach (var part in parts) section.Children.Add(part);
        return section;
    }

    /// <summary>An on/off switch that reports each change.</summary>
    public static CheckBox Toggle(string key, bool on, Action<bool> changed)
    {
        var toggle = new CheckBox { IsChecked = on, Content = Text(key), Margin = new Thickness(0, 6, 0, 6) };
        toggle.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        toggle.Click += (_, _) => changed(toggle.IsChecked == true);
        return toggle;
    }

    /// <summary>One option of a group; <paramref name="picked"/> runs when the player picks it.</summary>
    public static RadioButton Choice(string group, string key, Action picked)
    {
        var choice = new RadioButton { GroupName = group, Content = Text(key), Margin = new Thickness(0, 3, 16, 3) };
        choice.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        choice.Click += (_, _) => picked();
        return choice;
    }

    public static Button Button(string key, Action click)
    {
        var button = new Button { Content = Text(key), Margin = new Thickness(0, 6, 8, 6), HorizontalAlignment = HorizontalAlignment.Left };
        button.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// A labelled slider with its value beside it, as <see cref="SliderValue"/> writes it with <paramref name="format"/>;
    /// at its minimum it reads the Strings' <paramref name="autoTextKey"/> when one is given.
    /// </summary>
    public static Grid SliderRow(string key, Slider slider, string format, string? autoTextKey = null)
    {
        slider.IsSnapToTickEnabled = true;
        slider.VerticalAlignment = VerticalAlignment.Center;
        SliderValue.SetFormat(slider, format);
        if (autoTextKey is not null) slider.SetResourceReference(SliderValue.AutoTextProperty, autoTextKey);
        var value = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
        value.SetBinding(TextBlock.TextProperty, new Binding { Source = slider, Path = new PropertyPath(SliderValue.TextProperty) });
        var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        var label = Text(key);
        label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(slider, 1);
        Grid.SetColumn(value, 2);
        row.Children.Add(label);
        row.Children.Add(slider);
        row.Children.Add(value);
        return row;
    }

    /// <summary>A line of parts side by side.</summary>
    public static WrapPanel Line(params UIElement[] parts)
    {
        var line = new WrapPanel();
        foreach (var part in parts) line.Children.Add(part);
        return line;
    }

    public static StackPanel Column() => new() { Margin = new Thickness(24, 16, 24, 24), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };

    public static ScrollViewer Scroll(UIElement content)
    {
        var scroll = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        return scroll;
    }

    public static TextBlock Heading(string text) =>
        new() { Text = text, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 6), TextWrapping = TextWrapping.Wrap };

    public static TextBlock Para(string text, bool muted = false, double size = 13)
    {
        var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 12, 2), VerticalAlignment = VerticalAlignment.Center };
        if (muted) block.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
        return block;
    }

    public static WrapPanel Row(params UIElement[] children)
    {
        var row = Line(children);
        row.Margin = new Thickness(0, 6, 0, 0);
        return row;
    }

    /// <summary>A button; Start and Stop carry the accent gradient.</summary>
    public static Button Act(string text, Action click, bool gradient = false)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Left };
        button.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
        var app = Application.Current;
        if (gradient && app?.TryFindResource("AccentBrush") is SolidColorBrush from && app.TryFindResource("AccentTextBrush") is SolidColorBrush to)
            button.Background = new LinearGradientBrush(from.Color, to.Color, 0);
        button.Click += (_, _) => click();
        return button;
    }
}
