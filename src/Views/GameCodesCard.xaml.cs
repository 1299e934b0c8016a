using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using static GI_Subtitles.Common.Logger;
using GI_Subtitles.Services.Codes;
using GI_Subtitles.Views.Shell;
using Clipboard = System.Windows.Clipboard;

namespace GI_Subtitles.Views;

/// <summary>
/// The card in the search panel that says a game has redeem codes: the whole set, one copy button each,
/// a redeem link where the code has one, and a fold.
/// </summary>
public partial class GameCodesCard : UserControl {
	/// <summary>Tries at copying before giving up, ClipboardRetryDelay apart.</summary>
	public const int ClipboardAttempts = 4;

	/// <summary>How long the button says Copied instead of Copy.</summary>
	public static readonly TimeSpan CopiedFor = TimeSpan.FromSeconds(2);

	/// <summary>Pause before the next copy try.</summary>
	public static readonly TimeSpan ClipboardRetryDelay = TimeSpan.FromMilliseconds(60);

	/// <summary>The Tag a copy button carries while it says Copied.</summary>
	private const string CopiedTag = "copied";

	/// <summary>The host's list of all codes, from the last Apply.</summary>
	private string _allCodesUrl;

	/// <summary>Name of a row's copy button in the row template.</summary>
	public const string CopyPart = "copy";

	/// <summary>Name of a row's redeem button in the row template.</summary>
	public const string RedeemPart = "redeem";

	/// <summary>Code of the row whose button last had keyboard focus: null = nothing to hold.</summary>
	private string _focusCode;

	/// <summary>The row button that last had keyboard focus.</summary>
	private Button _focusButton;

	/// <summary>
	/// Raised with an all-codes or https redeem address for the host to open; with no handler a
	/// click does nothing.
	/// </summary>
	public event Action<string> OpenUrl;

	/// <summary>
	/// Raised with the new folded state when the user clicks the fold toggle, not when Apply sets
	/// it.
	/// </summary>
	public event Action<bool> FoldChanged;

	/// <summary>How the card moves keyboard focus; the host may replace it. Returns whether focus reached it.</summary>
	public Func<UIElement, bool> FocusControl { get; set; } = static control => control.Focus();

	/// <summary>Name of the row button that last had keyboard focus (CopyPart or RedeemPart).</summary>
	private string _focusPart;

	public GameCodesCard() {
		InitializeComponent();
		// Remember which row button has keyboard focus, so a repaint of the rows can put it back.
		Rows.AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(Rows_GotKeyboardFocus), handledEventsToo: true);
		// handledEventsToo so focus moves a button has already marked handled are still tracked.
		Rows.AddHandler(Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(Rows_LostKeyboardFocus), handledEventsToo: true);
	}

	private void Rows_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
		if (e.NewFocus is Button button && button.DataContext is CodeRowView row) {
			_focusButton = button;
			_focusCode = row.Code;
			_focusPart = button.Name;
		}
	}

	/// <summary>Focus that moved somewhere outside the rows lets go; focus that went nowhere (a button leaving
	/// the tree) is kept, so the repaint can restore it.</summary>
	private void Rows_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
		// A null NewFocus means the button left the tree during a repaint, so the memory is kept
		// for RestoreFocus.
		if (e.NewFocus is not null && (e.NewFocus is not Visual visual || !Rows.IsAncestorOf(visual))) {
			ForgetFocus();
		}
	}

	private void ForgetFocus() {
		_focusButton = null;
		// All three go together: a null code is what tells ShowRows there is nothing to restore.
		_focusCode = _focusPart = null;
	}

	/// <summary>The view the panel last applied.</summary>
	public CodesCardView Current { get; private set; }

	/// <summary>The date words through the shell's label lookup; English when there is no lookup.</summary>
	public static CodeDateWords DateWords(Func<string, string, string> L) {
		var english = CodeDateWords.English;
		return L is null ? english : new(
			L("codes_Added", english.Added),
			L("codes_Listed", english.Listed),
			L("codes_Until", english.Until),
			L("codes_NoEnd", english.NoEnd),
			L("codes_EndsIn", english.EndsIn),
			L("codes_Days", english.Days));
	}

	/// <summary>Whether the list is tucked away.</summary>
	public bool IsFolded => FoldToggle.IsChecked != true;

	/// <summary>Shows one game's codes, or hides the card when the view has nothing to show.</summary>
	/// <param name="L">The shell's label lookup, so a translator finds the card's lines by their keys.</param>
	/// <param name="culture">What the counts and dates are formatted in; CurrentUICulture when null.</param>
	public void Apply(CodesCardView view, bool folded, Func<string, string, string> L, CultureInfo culture) {
		Current = view;
		// Null or an invisible view both hide the card; clearing ItemsSource makes the next
		// visible Apply build fresh rows.
		if (view is not { Visible: true }) {
			Visibility = Visibility.Collapsed;
			Rows.ItemsSource = null;
			return;
		}

		// Set before any formatting so counts and dates never fall back to the thread culture
		// mid-method.
		culture ??= CultureInfo.CurrentUICulture;
		TitleRun.Text = string.Format(culture, L("codes_Title", "{0} codes"), view.GameName);
		CountRun.Text = "  ·  " + Plural.Format(L("codes_Count", "{0} active|{0} active|{0} active"), view.ActiveCount, culture);
		ShowRows(view.Rows);
		_allCodesUrl = view.AllCodesUrl;
		AllCodesButton.Visibility = string.IsNullOrEmpty(view.AllCodesUrl) ? Visibility.Collapsed : Visibility.Visible;
		AllCodesButton.Content = view.MoreCount > 0
			? string.Format(culture, L("codes_All_More", "All codes (+{0})"), view.MoreCount)
			: L("codes_All", "All codes");
		AllCodesButton.ToolTip = view.AllCodesUrl;               // the address it opens
		if (view.InGamePath is { Count: > 0 } path) {
			var location = string.Join(" › ", path);
			InGameHint.Text = view.InGameUnlock is null
				? string.Format(culture, L("codes_InGame", "Enter it in the game: {0}."), location)
				: string.Format(culture, L("codes_InGame_Unlock", "Enter it in the game: {0} (unlocks at {1})."), location, view.InGameUnlock);
			InGameHint.Visibility = Visibility.Visible;
		}
		else {
			InGameHint.Visibility = Visibility.Collapsed;
		}
		// Runs after the rows are shown, so a fold applied on an update hides rows that already
		// hold their final content.
		SetFolded(folded, L);
		Visibility = Visibility.Visible;
	}

	/// <summary>Updates the shown rows in place, so the buttons of codes that stay keep their keyboard focus;
	/// when the edits moved a focused row, focus is put back.</summary>
	private void ShowRows(IReadOnlyList<CodesCardRow> rows) {
		// First fill, or after the card was hidden: no old rows to keep, so any remembered focus
		// belongs to buttons that no longer exist.
		if (Rows.ItemsSource is not ObservableCollection<CodeRowView> shown) {
			ForgetFocus();
			Rows.ItemsSource = new ObservableCollection<CodeRowView>(rows.Select(r => new CodeRowView(r)));
			return;
		}

		// Read before editing: the edits can move focus, which rewrites them.
		var focusCode = _focusCode;
		var focusPart = _focusPart;
		var dirty = false;
		// Each step makes shown[0..i] match rows[0..i], so the search starts at i; e.g. shown
		// A,B,C and rows C,A gives Move(2,0), then A already at 1, then B is removed from the
		// tail.
		for (var i = 0; i < rows.Count; i++) {
			var existing = -1;
			// A code listed twice in rows matches only once here; the second copy gets a fresh
			// row.
			for (var j = i; j < shown.Count && existing < 0; j++) {
				if (shown[j].Code == rows[i].Code) {
					existing = j;
				}
			}

			if (existing < 0) {
				shown.Insert(i, new CodeRowView(rows[i]));       // new since the last round
				dirty = true;
			}
			else {
				if (existing != i) {
					shown.Move(existing, i);                     // kept its button: slid up/down
					dirty = true;
				}
				shown[i].Update(rows[i]);                        // new texts in the same row
			}
		}

		// Everything past rows.Count was never matched, so dropping the tail removes exactly the
		// codes that went.
		while (shown.Count > rows.Count) {
			shown.RemoveAt(shown.Count - 1);                     // gone from the list
			dirty = true;
		}

		// Focus is only touched when the list changed shape; text updates keep the same buttons.
		if (dirty && focusCode is not null) { 
			RestoreFocus(shown, focusCode, focusPart);
		}
	}

	/// <summary>Puts keyboard focus back on the row button that had it; when its code went, on the first row's
	/// copy button; when no row is left, on the all-codes button.</summary>
	private void RestoreFocus(ObservableCollection<CodeRowView> shown, string code, string part) {
		// Focus is still on the remembered button inside the rows, so the edits didn't disturb it.
		if (_focusButton is { IsKeyboardFocused: true } && Rows.IsAncestorOf(_focusButton)) {
			return;
		}

		// A brand-new button isn't in the visual tree until layout runs.
		Rows.UpdateLayout();
		CodeRowView focusRow = shown.FirstOrDefault(r => r.Code == code);
		CodeRowView row = focusRow ?? shown.FirstOrDefault();
		// A surviving row tries its old button first, then copy if that one is hidden; a gone code
		// falls to the first row's copy button.
		var button = row is null ? null : focusRow is null ? RowButton(row, CopyPart) : RowButton(row, part) ?? RowButton(row, CopyPart);
		// If the host's FocusControl refuses, the old memory stays as it was.
		if (!FocusControl(button ?? AllCodesButton)) {
			return;
		}

		if (button is not null) {
			_focusButton = button;
			_focusCode = row.Code;
			_focusPart = button.Name;
		}
		else {
			ForgetFocus();
		}
	}

	/// <summary>The visible button named <paramref name="part"/> in a row's rendered template; null when the row
	/// isn't rendered or the button is hidden.</summary>
	public Button RowButton(CodeRowView row, string part) {
		// Null when the row has no container yet, for example when it isn't generated.
		if (Rows.ItemContainerGenerator.ContainerFromItem(row) is not ContentPresenter presenter) {
			return null;
		}

		presenter.ApplyTemplate();                               // so the template's buttons exist
		return presenter.ContentTemplate?.FindName(part, presenter) is Button { Visibility: Visibility.Visible } button ? button : null;
	}

	/// <summary>Shows or hides the list and words the toggle to match.</summary>
	private void SetFolded(bool folded, Func<string, string, string> L) {
		// The toggle is checked when unfolded, the inverse of folded.
		FoldToggle.IsChecked = !folded;
		Body.Visibility = folded ? Visibility.Collapsed : Visibility.Visible;
		var tip = L(folded ? "codes_Unfold" : "codes_Fold", folded ? "Show codes" : "Hide codes");
		FoldToggle.ToolTip = tip;
		AutomationProperties.SetName(FoldToggle, tip);
	}

	/// <summary>The user folded or unfolded the list: the panel hears of it to remember it.</summary>
	private void FoldToggle_Click(object sender, RoutedEventArgs e) {
		var folded = FoldToggle.IsChecked != true;               // checked means unfolded
		// Text reads labels from resources, since the click has no L from the last Apply.
		SetFolded(folded, Text);
		FoldChanged?.Invoke(folded);
	}

	/// <summary>Opens the full list on the host site: only if Apply gave it one.</summary>
	private void AllCodes_Click(object sender, RoutedEventArgs e) {
		if (!string.IsNullOrEmpty(_allCodesUrl)) {
			OpenUrl?.Invoke(_allCodesUrl);
		}
	}

	/// <summary>Opens a code's redeem page: only an https address goes through, so a bad value in the
	/// data can't hand the shell anything else.</summary>
	private void Redeem_Click(object sender, RoutedEventArgs e) {
		if (sender is Button { CommandParameter: string url } && url.StartsWith("https://", StringComparison.Ordinal)) {
			OpenUrl?.Invoke(url);
		}
	}

	/// <summary>Copies the row's code and lets the button say Copied for CopiedFor.</summary>
	private async void Copy_Click(object sender, RoutedEventArgs e) {
		// An empty code never reaches the clipboard; a failed copy leaves the button saying Copy.
		if (sender is Button { CommandParameter: string code and not "" } button && await TryCopyAsync(code)) {
			button.Tag = CopiedTag;
			AutomationProperties.SetName(button, Text("codes_Copied", "Copied"));
			// A new timer per copy
			var timer = new DispatcherTimer { Interval = CopiedFor };
			timer.Tick += (_, _) => {
				timer.Stop();
				button.ClearValue(TagProperty);
				AutomationProperties.SetName(button, Text("codes_Copy_Tip", "Copy the code"));
			};
			timer.Start();
		}
	}

	/// <summary>Puts the code on the clipboard, retrying while another program holds it.</summary>
	/// <returns>True once copied; false when the clipboard stayed busy for all tries.</returns>
	private static async Task<bool> TryCopyAsync(string code) {
		// With 4 attempts and 60 ms apart, the last try comes after about 180 ms of waiting.
		for (var attempt = 1; ; attempt++) {
			try {
				Clipboard.SetText(code);
				return true;
			}
			catch (ExternalException) when (attempt < ClipboardAttempts) {
				await Task.Delay(ClipboardRetryDelay);
			}
			catch (ExternalException ex) {
				Log.Info($"Codes: the clipboard stayed busy after {attempt} tries ({ex.Message}).");
				return false;
			}
		}
	}

	/// <summary>
	/// Missing or non-string resources fall back to the English text.
	/// </summary>
	private string Text(string key, string fallback) => TryFindResource(key) as string ?? fallback;

	/// <summary>One code's row in the card: Update repaints it in place, raising only what changed.</summary>
	public sealed class CodeRowView : INotifyPropertyChanged {
		private CodesCardRow _row;

		public CodeRowView(CodesCardRow row) {
			_row = row;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public string Code => _row.Code;
		public string Rewards => _row.Rewards;
		public string RedeemUrl => _row.RedeemUrl;
		public string Dates => _row.Dates;
		public bool IsNew => _row.IsNew;

		public string EndsIn => _row.EndsIn;

		/// <summary>Adopt the next round's row and say which values moved.</summary>
		public void Update(CodesCardRow row) {
			// Code isn't compared: rows are only updated when their codes match.
			CodesCardRow old = _row;
			_row = row;
			if (old.Rewards != row.Rewards) {
				Changed(nameof(Rewards));
			}

			if (old.RedeemUrl != row.RedeemUrl) {
				Changed(nameof(RedeemUrl));
			}

			if (old.Dates != row.Dates) {
				Changed(nameof(Dates));
			}

			if (old.IsNew != row.IsNew) {
				Changed(nameof(IsNew));
			}

			if (old.EndsIn != row.EndsIn) {
				Changed(nameof(EndsIn));
			}
		}

		private void Changed(string name) => PropertyChanged?.Invoke(this, new(name));
	}
}
