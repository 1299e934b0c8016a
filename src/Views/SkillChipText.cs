using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace GI_Subtitles.Views;

/// <summary>
/// Renders a skill line and keeps its accessibility name WHOLE.
///
/// The lines mark their abilities in the text they show: ` (Q)`/` (Ult)` for a Burst,
/// ` (E)`/` (Skill)` for a Skill, ` (Atak)`/` (Basic)` for a Normal. The marker is the only
/// thing that says so, and colour alone cannot carry it, so each marker becomes a badge
/// holding its own text.
///
/// A TextBlock holding Inlines exposes one accessibility node per Run, so a screen reader
/// would recite each badge. This control names the block with the complete marked text.
/// </summary>
public static class SkillChipText
{
    /// <summary>The full text, including its markers.</summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(SkillChipText),
            new PropertyMetadata(null, OnTextChanged));

    /// <summary>Exact shape, so an ordinary sentence that happens to contain a parenthesis is
    /// left alone.</summary>
    private static readonly Regex Marker = new(
        @" \((Q|E|Atak|Basic|Skill|Ult|Special|Chain|Dodge|Assist|Talent|Technique|Liberation|Forte|Intro|Outro|Tune Break|[CEMS]\d)\)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The badge family of a marker: Burst, Skill and Normal each have their own colouring,
    /// every other marker is Other.
    /// </summary>
    public static SkillChipKind KindOf(string? marker) => marker switch
    {
        "Ult" or "Chain" or "Liberation" or "Q" => SkillChipKind.Burst,
        "Skill" or "Special" or "E" => SkillChipKind.Skill,
        "Basic" or "Atak" => SkillChipKind.Normal,
        _ => SkillChipKind.Other,
    };

    /// <summary>
    /// Returns null while no text has been set, because the metadata default is null.
    /// </summary>
    public static string GetText(DependencyObject d) => (string)d.GetValue(TextProperty);

    public static void SetText(DependencyObject d, string? value) => d.SetValue(TextProperty, value);

    /// <summary>
    /// The text cut at each marker: plain runs carry Text, badges carry Marker. Kept apart
    /// from Chip so the reading order is testable.
    /// </summary>
    public static IReadOnlyList<(string? Text, string? Marker)> Split(string? text)
    {
        // An empty list means nothing to render. OnTextChanged then leaves the block empty and its
        // name empty.
        var parts = new List<(string? Text, string? Marker)>();
        if (string.IsNullOrEmpty(text)) return parts;

        // The index just past the last consumed marker. Text between markers comes out as plain
        // runs.
        int done = 0;
        // Each match includes its leading space. For "Press (Q) now" the parts are ("Press",
        // null), (null, "Q"), (" now", null), so the space before the marker is dropped from the
        // plain run.
        foreach (Match match in Marker.Matches(text))
        {
            // Adjacent markers or a marker at the very start produce no empty plain run between
            // them.
            if (match.Index > done)
                parts.Add((text.Substring(done, match.Index - done), null));
            // Only the captured name is kept, without the space or the parentheses, so KindOf and
            // Chip see "Q" rather than " (Q)".
            parts.Add((null, match.Groups[1].Value));
            done = match.Index + match.Length;
        }
        // Trailing text after the last marker. If nothing matched, this is the whole line.
        if (done < text.Length)
            parts.Add((text.Substring(done), null));
        return parts;
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Attached to anything other than a TextBlock, the property is stored but nothing is
        // rendered.
        if (d is not TextBlock block) return;

        // A null or non-string value renders as an empty line and an empty accessibility name.
        string? text = e.NewValue as string ?? string.Empty;
        // Cleared first, so setting Text again replaces the inlines rather than appending to them.
        block.Inlines.Clear();

        foreach ((string? plain, string? marker) in Split(text))
        {
            if (marker is null)
            {
                block.Inlines.Add(new Run(plain));
                continue;
            }

            // A space before the badge so it does not touch the preceding letterforms.
            block.Inlines.Add(new Run(" "));
            // Vertically centred on the line, so a badge taller than the text does not push the
            // baseline down.
            block.Inlines.Add(new InlineUIContainer(Chip(marker))
            {
                BaselineAlignment = BaselineAlignment.Center,
            });
        }

        // The whole line, so a screen reader recites the complete sentence and its badges as
        // one announcement instead of the runs around them.
        AutomationProperties.SetName(block, text);
    }

    private static Border Chip(string marker)
    {
        var glyph = new TextBlock
        {
            // The marker as written in the line, passed through the typography pass.
            Text = Shell.Typo.Track(marker, CultureInfo.InvariantCulture),
            FontSize = 9.5d,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The outline thickness is the same for every kind, so badges keep one size whichever
        // colouring the switch applies.
        var badge = new Border
        {
            Child = glyph,
            CornerRadius = new CornerRadius(6d),
            BorderThickness = new Thickness(1d),
            Padding = new Thickness(5d, 0d, 5d, 0d),
            MinHeight = 16d,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
            // Present, not interactive.
            Focusable = false,
        };

        // Burst is the only filled badge. Skill is outlined in the element text colour, and Normal
        // and Other use theme resources, so the kinds differ in shape as well as hue.
        switch (KindOf(marker))
        {
            case SkillChipKind.Burst:
                badge.SetBinding(Border.BackgroundProperty, Page("ElementFill"));
                badge.SetBinding(Border.BorderBrushProperty, Page("ElementFill"));
                glyph.SetBinding(TextBlock.ForegroundProperty, Page("ElementInk"));
                break;

            case SkillChipKind.Skill:
                badge.Background = Brushes.Transparent;
                badge.SetBinding(Border.BorderBrushProperty, Page("ElementText"));
                glyph.SetBinding(TextBlock.ForegroundProperty, Page("ElementText"));
                break;

            case SkillChipKind.Normal:
                badge.Background = Brushes.Transparent;
                // A resource reference rather than a fixed brush, so the badge follows a theme
                // change without being rebuilt.
                badge.SetResourceReference(Border.BorderBrushProperty, "Char_FgMuted");
                glyph.SetResourceReference(TextBlock.ForegroundProperty, "Char_FgMuted");
                break;

            default:
                badge.Background = Brushes.Transparent;
                badge.SetResourceReference(Border.BorderBrushProperty, "Char_Ring");
                glyph.SetResourceReference(TextBlock.ForegroundProperty, "Char_FgMuted");
                break;
        }

        // The badge takes its size from its content, with a minimum height of 16.
        return badge;
    }

    /// <summary>
    /// Binds to a property of the enclosing UserControl's DataContext, so the badge colours
    /// follow whatever that view publishes.
    /// </summary>
    private static Binding Page(string property) => new("DataContext." + property)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(UserControl), 1),
    };
}
