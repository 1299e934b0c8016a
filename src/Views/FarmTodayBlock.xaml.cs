/*
 * A WPF user control that shows today's farming books for one game and edits the farm card
 * settings: UID, server region, and whether the card shows at game start. Refresh hides the block
 * for other games; otherwise it fills the controls from FarmCardSettings and starts a background
 * load. That load works out the server day, fetches the schedule and character catalog, builds the
 * card model, and briefly waits for uncached icons before binding the tiles. The settings handlers
 * write straight back to FarmCardSettings, and a region change starts a new load. A ticket counter
 * keeps a slower, older load from overwriting a newer one.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static GI_Subtitles.Common.Logger;
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Services.Today;
using GI_Subtitles.Views.Shell;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// The "farm today" block on the Today page: today's books, a button that shows the card,
    /// and the settings for the UID, the server region and the card at game start.
    /// </summary>
    public partial class FarmTodayBlock
    {
        /// <summary>
        /// True only while FillSettings sets the controls, so the region and enabled handlers do
        /// not write back the values just read from the settings.
        /// </summary>
        private bool _filling;
        /// <summary>
        /// Each load takes a fresh value and stops after an await if the value has moved on. For
        /// example, Refresh takes 1 and a region change takes 2, so load 1 returns when it resumes.
        /// </summary>
        private int _loadTicket;

        public FarmTodayBlock()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the block for the given game, or hides it, and fills it when shown.
        /// </summary>
        public void Refresh(string game)
        {
            // A hidden block does no filling or loading at all.
            var visible = FarmCardSettings.IsGame(game);

            Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible)
            {
                return;
            }

            FillSettings();

            // The task is discarded because LoadBooksAsync catches and logs its own exceptions.
            var ticket = ++_loadTicket;
            _ = LoadBooksAsync(ticket);
        }

        /// <summary>Opens the settings, optionally putting the cursor on the UID box.</summary>
        public void OpenSettings(bool focusUid)
        {
            SettingsToggle.IsChecked = true;
            ApplyExpanded();

            if (focusUid)
            {
                // Input priority is below Render, so the panel that ApplyExpanded just made
                // visible is laid out before the focus moves into it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UidBox.Focus();
                    UidBox.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            BringIntoView();
        }

        private void FillSettings()
        {
            _filling = true;
            try
            {
                var saved = FarmCardSettings.Uid;
                var suggested = FarmCardSettings.SuggestedUid;

                // A saved UID wins over the suggested one, and with neither the box is empty.
                UidBox.Text = saved ?? suggested ?? "";
                ForgetButton.IsEnabled = saved != null;

                // The prompt to save appears only when a suggestion exists and nothing is saved
                // yet; in every other case the note is cleared.
                if (saved == null && suggested != null)
                {
                    Note(string.Format(CultureInfo.CurrentCulture,
                        L("FarmBlock_Suggested_Format", "Kaption read {0} from the game screen. Save it to use it here."),
                        suggested));
                }
                else
                {
                    Note(null);
                }

                // The region is matched against each item's Tag string, and the first item is
                // selected if none matches. The selection change this causes is silenced by
                // _filling.
                var region = ServerDay.Id(FarmCardSettings.Region);
                RegionBox.SelectedItem = RegionBox.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault(i => (string)i.Tag == region)
                    ?? RegionBox.Items[0];

                EnabledBox.IsChecked = FarmCardSettings.Enabled;
            }
            finally
            {
                _filling = false;
            }
        }

        private async Task LoadBooksAsync(int ticket)
        {
            try
            {
                // A single timestamp feeds both the server day and the card builder so they agree.
                var now = DateTimeOffset.UtcNow;
                var day = ServerDay.At(now, FarmCardSettings.Region);

                var language = UiLanguage.Current;
                // The weekday name follows the UI language, not the system culture.
                var weekday = CultureInfo.GetCultureInfo(language).DateTimeFormat.GetDayName(day.Weekday);

                DayRun.Text = " · " + weekday;

                var schedule = await FarmTodayData.ScheduleAsync(day);
                // A newer load started during the await owns the UI now.
                if (ticket != _loadTicket)
                {
                    return;
                }

                // With no schedule for the day, the tiles are cleared.
                if (schedule == null)
                {
                    Tiles.ItemsSource = null;
                    return;
                }

                // The catalog for the names, then the pictures, waiting a little for those
                // that are not cached yet

                var catalog = await CharacterCatalogService.GetAsync(FarmCardSettings.GameId);

                var model = FarmCardBuilder.Build(
                    schedule,
                    day,
                    now,
                    false,
                    null,
                    catalog,
                    language,
                    false);

                var cache = CharacterImageCache.ForGame(FarmCardSettings.GameId);

                // Only icons with a URL that are not already cached are downloaded.
                var downloads = model.Books
                    .Select(b => b.IconUrl)
                    .Where(u => u != null && cache.CachedPathOrNull(u) == null)
                    .Select(u => cache.GetAsync(u))
                    .ToList();

                if (downloads.Count > 0)
                {
                    // This waits for all downloads or four seconds, whichever comes first. WhenAny
                    // does not throw when a download faults, and any slower downloads keep running
                    // in the background.
                    await Task.WhenAny(Task.WhenAll(downloads), Task.Delay(TimeSpan.FromSeconds(4)));
                }

                // Checked again because the catalog fetch and the icon wait can outlast a newer
                // request.
                if (ticket != _loadTicket)
                {
                    return;
                }

                foreach (var book in model.Books)
                {
                    // A book whose icon is still missing at this point gets whatever
                    // CachedPathOrNull reports now.
                    book.IconPath = cache.CachedPathOrNull(book.IconUrl);
                }

                // L is passed in so the view model's text uses the same resource lookup and
                // fallbacks as this control.
                var viewModel = new FarmCardViewModel(model, language, L);

                Tiles.ItemsSource = viewModel.Books;
                // On Sunday the lead shows the view model's twin text instead of the standard
                // line.
                Lead.Text = model.IsSunday
                    ? viewModel.TwinText
                    : L("FarmBlock_Lead", "A card over the game once a day, when you start Genshin Impact.");
            }
            catch (Exception ex)
            {
                // On failure the tiles keep whatever they showed before; the error is only logged.
                Log.Warn("Farm block: today's books not loaded: " + ex.Message);
            }
        }

        /// <summary>Shows the card now, from the host.</summary>
        private void ShowButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (Window.GetWindow(this) as SettingsWindow)?.OnShowFarmCard?.Invoke();
        }

        private void SettingsToggle_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplyExpanded();
        }

        private void ApplyExpanded()
        {
            // IsChecked is nullable, and only true counts as expanded.
            var expanded = SettingsToggle.IsChecked == true;

            SettingsPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            Chevron.RenderTransform = new RotateTransform(expanded ? 180 : 0);
        }

        private void UidBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Marking the key handled stops Enter from being processed any further.
            e.Handled = true;
            Save();
        }

        private void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Save();
        }

        /// <summary>Saves the UID from the box.</summary>
        private void Save()
        {
            // SaveUid decides validity; on rejection the note turns to the accent color and the
            // box keeps the typed text.
            if (!FarmCardSettings.SaveUid(UidBox.Text))
            {
                Note(L("FarmBlock_Invalid", "A UID has 9 or 10 digits."), false);
                return;
            }

            Log.Info("Farm card: UID saved.");
            ForgetButton.IsEnabled = true;

            Note(L("FarmBlock_Saved", "Saved. The card now shows your characters."));
        }

        private void ForgetButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The player data is forgotten first, then the box is cleared and Forget is disabled
            // until the next save.
            FarmTodayData.ForgetPlayer();

            UidBox.Text = "";
            ForgetButton.IsEnabled = false;

            Note(L("FarmBlock_Forgotten", "Removed. Kaption no longer reads your showcase."));
        }

        private void RegionBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes made during filling or before the control is loaded are ignored, and the
            // pattern match also skips a null selection.
            if (_filling || !IsLoaded || RegionBox.SelectedItem is not ComboBoxItem item)
            {
                return;
            }

            // The Tag string is parsed back into a region and stored, then the books reload
            // because the server day can differ by region.
            FarmCardSettings.Region = ServerDay.Parse(item.Tag as string);

            var ticket = ++_loadTicket;
            _ = LoadBooksAsync(ticket);
        }

        private void EnabledBox_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_filling || !IsLoaded)
            {
                return;
            }

            // Only an explicit true turns the card on.
            FarmCardSettings.Enabled = EnabledBox.IsChecked == true;
            Log.Info("Farm card: " + (FarmCardSettings.Enabled ? "on" : "off") + " at game start.");
        }

        private void Note(string? text, bool muted = true)
        {
            UidNote.Text = text ?? "";
            // A null or empty note collapses the line instead of leaving a blank gap.
            UidNote.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

            // A resource reference rather than a fixed brush lets the color follow later changes
            // to that resource.
            UidNote.SetResourceReference(TextBlock.ForegroundProperty,
                muted ? "Char_FgMuted" : "Char_Accent");
        }

        /// <summary>A string from the XAML that is actually shown, with a fallback for design time.</summary>
        private string L(string key, string fallback)
        {
            // A key that is missing or does not hold a string yields the fallback.
            return TryFindResource(key) as string ?? fallback;
        }
    }
}
