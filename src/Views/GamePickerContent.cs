using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Views;

/// <summary>
/// What a game picker shows for one game: the name, plus a Beta badge on a preview edition.
/// </summary>
internal static class GamePickerContent {
	/// <summary>
	/// Read on each call, so a change of language shows in pickers built afterwards.
	/// </summary>
	internal static string BetaWord =>
		Application.Current?.TryFindResource("Game_BetaBadge") as string ?? "Beta";

	/// <summary>A game's picker content: its name, with a badge beside it on a beta edition.</summary>
	internal static object For(GameRegionProfile game) {
		if (!GameRegistry.IsBeta(game.GameId)) {
			return game.DisplayName;
		}

		var label = new TextBlock {
			Text = BetaWord,
			FontSize = 11,
			FontWeight = FontWeights.SemiBold,
			VerticalAlignment = VerticalAlignment.Center,
		};
		// A resource reference, not a brush copy, so a theme switch recolours the badge.
		label.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
		var badge = new Border {
			CornerRadius = new(6),
			Padding = new(6, 1, 6, 1),
			Margin = new(8, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Center,
			Child = label,
		};
		badge.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
		var panel = new StackPanel { Orientation = Orientation.Horizontal };
		panel.Children.Add(new TextBlock {
			Text = game.DisplayName,
			VerticalAlignment = VerticalAlignment.Center,
		});
		panel.Children.Add(badge);
		return panel;
	}

	/// <summary>Show a game in a content control: its name, and on a preview edition a "Beta" badge beside it;
	/// screen readers hear both.</summary>
	internal static void Apply(ContentControl picker, GameRegionProfile game) {
		picker.Content = For(game);
		AutomationProperties.SetName(
			picker,
			GameRegistry.IsBeta(game.GameId) ? $"{game.DisplayName}, {BetaWord}" : game.DisplayName);
	}
}
