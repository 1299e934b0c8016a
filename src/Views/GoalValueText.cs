using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace GI_Subtitles.Views;

/// <summary>
/// Attached text for a TextBlock that widens each narrow no-break space (U+202F) in the value: an empty box
/// of <see cref="GapEm"/> font sizes goes in front of it. Screen readers get the plain value.
/// </summary>
public static class GoalValueText {
	/// <summary>Width of the added box, as a fraction of the TextBlock's font size.</summary>
	public const double GapEm = 0.08;

	public static readonly DependencyProperty TextProperty =
		DependencyProperty.RegisterAttached(
			"Text", typeof(string), typeof(GoalValueText), new PropertyMetadata(null, OnTextChanged));

	public static string GetText(DependencyObject d) => (string)d.GetValue(TextProperty);

	public static void SetText(DependencyObject d, string value) => d.SetValue(TextProperty, value);

	private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
		// Only TextBlocks are handled; on other elements the value is stored but nothing is shown.
		if (d is not TextBlock block) {
			return;
		}

		var value = e.NewValue as string ?? string.Empty;
		block.Inlines.Clear();
		var parts = value.Split('\u202F');
		for (var i = 0; i < parts.Length; i++) {
			if (i > 0) {
				// An empty box in front of the narrow space widens the gap.
				var seam = new FrameworkElement { Width = block.FontSize * GapEm, Focusable = false };
				// Baseline alignment keeps the empty box from raising the line.
				block.Inlines.Add(new InlineUIContainer(seam) { BaselineAlignment = BaselineAlignment.Baseline });
				block.Inlines.Add(new Run("\u202F"));
			}

			// Empty parts, from a leading, trailing or doubled narrow space, add no run but still
			// get their gap.
			if (parts[i].Length > 0) {
				block.Inlines.Add(new Run(parts[i]));
			}
		}

		// The inline box would break the text for screen readers, so they get the raw value.
		AutomationProperties.SetName(block, value);
	}
}
