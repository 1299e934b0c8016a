using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using static GI_Subtitles.Common.Logger;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// The "Character" page of the Characters tab.
    ///
    /// The layout lives in CharacterOverviewView.xaml. The code-behind binds the
    /// model, drives the section jump bars (the inline one and its pinned copy) and
    /// opens the outbound links.
    /// </summary>
    public partial class CharacterOverviewView : UserControl
    {
        private bool _surfaceKnown;
        private string _activeKey;
        private Action<string> _openCharacter;
        private Func<Action<string>, Task> _openBuildCard;

        public CharacterOverviewView()
        {
            this.InitializeComponent();
            this.Hero.SizeChanged += (s, e) => this.FitTitleRow();
            // Resources may resolve only once the control is in the tree, so the language is
            // synced again on Loaded. With no model, this returns early.
            this.Loaded += (s, e) => this.SyncSiteLanguage();
        }

        public CharacterOverviewView(CharacterOverviewModel model) : this()
        {
            // With a null model no DataContext is set; every member that reads Vm then does
            // nothing.
            if (model == null) return;

            var vm = new CharacterOverviewViewModel(model);
            this.DataContext = vm;
            this.SyncSiteLanguage();

            // Highlight the first section until the reader scrolls.
            if (vm.Sections.Count > 0) this.SetActive(vm.Sections[0].Key);

            // The lower sections stay collapsed until a background tick, so opening the
            // page lays out only the first screen.
            this.Dispatcher.BeginInvoke(new Action(this.RevealLowerSections), DispatcherPriority.Background);
        }

        private CharacterOverviewViewModel Vm
        {
            get { return this.DataContext as CharacterOverviewViewModel; }
        }

        /// <summary>The document's vertical scroll position.</summary>
        public double VerticalOffset
        {
            get { return this.Scroller.VerticalOffset; }
        }

        /// <summary>Shows or collapses the hero tile.</summary>
        public bool ShowHero
        {
            get { return this.Hero.Visibility == Visibility.Visible; }
            set { this.Hero.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Scrolls to a vertical offset. When the offset lies past the current extent while the
        /// lower sections are still deferred, they are revealed first so the offset is measured
        /// against the final layout.
        /// </summary>
        public void ScrollTo(double offset)
        {
            // When the offset is within the current extent, the scroll happens without revealing
            // the deferred sections.
            if (offset > this.Scroller.ScrollableHeight && this.LowerSections.Visibility != Visibility.Visible)
            {
                this.RevealLowerSections();
                // The layout runs synchronously so ScrollableHeight includes the revealed sections
                // before the scroll.
                this.UpdateLayout();
            }

            this.Scroller.ScrollToVerticalOffset(offset);
        }

        /// <summary>
        /// On the first measure with a model, reads the light/dark surface from the theme
        /// resources once and refreshes the localised words.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            // MeasureOverride runs on every layout pass; the flag makes the theme read happen
            // once, and only after a model is bound.
            if (!this._surfaceKnown && this.Vm != null)
            {
                this._surfaceKnown = true;
                var dark = this.TryFindResource("Char_IsDark");
                // A missing or non-bool resource counts as a light surface.
                this.Vm.SetSurface(dark is bool ? (bool)dark : false);
                this.SyncSiteLanguage();
            }

            return base.MeasureOverride(constraint);
        }

        /// <summary>
        /// Points the site links at the page in the UI language and localises the rotation
        /// words from the resources, falling back to English where a resource is missing.
        /// </summary>
        private void SyncSiteLanguage()
        {
            var vm = this.Vm;
            if (vm == null) return;

            vm.SetSiteLanguage(this.TryFindResource("Char_SiteLocale") as string);

            string Word(string key, string fallback)
            {
                var w = this.TryFindResource(key) as string;
                return !string.IsNullOrEmpty(w) ? w : fallback;
            }

            var en = RotationWords.English;
            vm.SetRotationWords(new RotationWords(
                Word("Char_Rotation_Hold", en.Hold),
                Word("Char_Rotation_Optional", en.Optional),
                Word("Char_Rotation_Either", en.Either))
            {
                Guide = Word("Char_Rotation", en.Guide),
                Suggested = Word("Char_Rotation_Suggested", en.Suggested),
                Per = Word("Char_Rotation_Per", en.Per),
                TipGuideFrom = Word("Char_Rotation_TipGuideFrom", en.TipGuideFrom),
                TipGuide = Word("Char_Rotation_TipGuide", en.TipGuide),
                TipSuggested = Word("Char_Rotation_TipSuggested", en.TipSuggested),
                TipSuggestedFrom = Word("Char_Rotation_TipSuggestedFrom", en.TipSuggestedFrom)
            });
        }

        /// <summary>
        /// Caps the hero's title row so it keeps clear of the art's share of the tile, but never
        /// below the width of its widest child (the title block or either button).
        /// </summary>
        private void FitTitleRow()
        {
            double art;
            // 300 is used when the resource is missing or is not a double.
            art = this.TryFindResource("Char_ArtWidth") is double d ? d : 300.0;

            double minX = art * 0.55;

            var insets = this.TitleRow.Margin.Left + this.TitleRow.Margin.Right;
            var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
            // Measuring with infinite space yields each child's natural, unwrapped width. This
            // lower bound keeps the WrapPanel from squeezing a child.
            this.SitePageButton.Measure(unbounded);
            this.BuildCardButton.Measure(unbounded);
            this.TitleBlock.Measure(unbounded);

            double bound = System.Math.Max(
                System.Math.Max(this.SitePageButton.DesiredSize.Width, this.BuildCardButton.DesiredSize.Width),
                this.TitleBlock.DesiredSize.Width);
            // The row gives up the art's 55% share, but never shrinks below its widest child.
            // Example: art 300 gives minX 165; a 900-wide hero with 16 + 16 margins allows 900 -
            // 32 - 165 = 703, unless a child is wider.
            this.TitleRow.MaxWidth = System.Math.Max(bound, this.Hero.ActualWidth - insets - minX);
        }

        /// <summary>One-shot: the lower half is a single behind-the-scenes container, shown once.</summary>
        private void RevealLowerSections()
        {
            if (this.LowerSections.Visibility != Visibility.Visible) this.LowerSections.Visibility = Visibility.Visible;
        }

        /// <summary>Scrolls so the section's heading sits just under the jump bar. Returns false
        /// when the section is not materialised for this character.</summary>
        public bool ScrollToSection(string key)
        {
            // A deep link can ask for a lower-half heading on a page that built only its
            // first screen; reveal it so the target exists to measure.
            if (this.LowerSections.Visibility != Visibility.Visible)
            {
                this.RevealLowerSections();
                // The layout runs before FindName and TransformToAncestor so the revealed headings
                // have positions.
                this.UpdateLayout();
            }

            // A section's element is looked up by the name "Section_" plus its key; a key with no
            // such element returns false.
            var target = this.FindName("Section_" + key) as FrameworkElement;

            // The element can be in the tree but collapsed (a section the character has no
            // data for). Only materialised sections count as shown.
            if (target == null || target.Visibility != Visibility.Visible) return false;

            double y;
            try
            {
                // This throws InvalidOperationException when the scroller is not an ancestor of
                // the target.
                y = target.TransformToAncestor(this.Scroller).Transform(new Point(0, 0)).Y;
            }
            catch (InvalidOperationException)
            {
                // Not connected to the scroller's visual tree: use the framework's own
                // scroll-into-view rather than guessing an offset.
                target.BringIntoView();
                this.SetActive(key);
                return true;
            }

            var barHeight = this.InlineTabs.ActualHeight;
            // The target's offset inside the viewport plus the current offset gives its document
            // position. The bar height is subtracted so the heading lands below the jump bar, then
            // 8 is added back, and the result is clamped at 0. Example: offset 400, y 250, bar 40
            // gives 400 + 250 - 40 + 8 = 618.
            this.Scroller.ScrollToVerticalOffset(System.Math.Max(0, this.Scroller.VerticalOffset + y - barHeight + 8));
            this.SetActive(key);
            return true;
        }

        private void SectionTab_Click(object sender, RoutedEventArgs e)
        {
            var key = (sender as FrameworkElement)?.Tag as string;
            if (key != null) this.ScrollToSection(key);
        }

        // ---- the sections jump-bar's horizontal overflow ----
        //
        // Each bar's tab row sits in a ScrollViewer named TabsRow; the chevron buttons
        // carry it in their Tag and page it sideways.

        private void TabsBack_Click(object sender, RoutedEventArgs e)
            => HorizontalOverflow.Page((sender as FrameworkElement)?.Tag as ScrollViewer, -1);

        private void TabsForward_Click(object sender, RoutedEventArgs e)
            => HorizontalOverflow.Page((sender as FrameworkElement)?.Tag as ScrollViewer, 1);

        /// <summary>
        /// The Left and Right arrow keys walk the focused bar: each step jumps the document to
        /// the neighbouring section and moves focus to its tab.
        /// </summary>
        private void Tabs_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var vm = this.Vm;
            bool forward = e.Key == Key.Right;
            bool back = e.Key == Key.Left;
            if ((!forward && !back) || vm == null || vm.Sections.Count == 0) return;

            // When no tab is active, IndexOfActive returns -1, which is treated as index 0; Right
            // then moves to the second section.
            var current = System.Math.Max(0, IndexOfActive(vm));
            // The index is clamped at both ends, so the arrows stop at the first and last section
            // instead of wrapping.
            var next = System.Math.Max(0, System.Math.Min(vm.Sections.Count - 1, current + (forward ? 1 : -1)));
            var key = vm.Sections[next].Key;
            this.ScrollToSection(key);
            var row = sender as ScrollViewer;
            // The sender is the row that had the key press, so focus stays in the same bar, inline
            // or pinned.
            var tab = TabFor(row, key);
            if (tab != null) tab.Focus();
            e.Handled = true;
        }

        private static int IndexOfActive(CharacterOverviewViewModel vm)
        {
            for (int i = 0; i < vm.Sections.Count; i++)
            {
                if (vm.Sections[i].IsActive) return i;
            }

            return -1;
        }

        private static RadioButton TabFor(ScrollViewer row, string key)
        {
            if (row == null) return null;
            foreach (var tab in Descendants<RadioButton>(row))
            {
                if (tab.Tag as string == key) return tab;
            }

            return null;
        }

        private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
        {
            // This is a lazy, depth-first walk; callers that stop at the first match do not visit
            // the rest.
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T match) yield return match;
                foreach (var nested in Descendants<T>(child)) yield return nested;
            }
        }

        /// <summary>
        /// Keeps the highlighted section tab in view in every bar that is shown, so on a
        /// narrow window a selection near the end of the row does not sit past the edge.
        /// </summary>
        internal void KeepActiveTabInView()
        {
            var vm = this.Vm;
            var idx = vm == null ? -1 : IndexOfActive(vm);
            if (idx < 0) return;
            var key = vm.Sections[idx].Key;

            // Both bars come from the same template, so each holds its own TabsRow. FindName
            // cannot reach template parts, hence the visual-tree search.
            foreach (FrameworkElement bar in new FrameworkElement[] { this.InlineTabs, this.PinnedTabs })
            {
                if (bar.Visibility != Visibility.Visible) continue;
                var row = Descendants<ScrollViewer>(bar).FirstOrDefault(s => s.Name == "TabsRow");
                HorizontalOverflow.ScrollIntoView(row, TabFor(row, key));
            }
        }

        private void SetActive(string key)
        {
            var vm = this.Vm;
            // Repeating the same key does nothing, so scroll events within one section do not
            // queue repeated tab scrolling.
            if (vm == null || key == null || key == this._activeKey) return;
            this._activeKey = key;
            vm.SetActiveSection(key);

            // Bring the new tab into view once the layout pass has measured the bars.
            this.Dispatcher.BeginInvoke(new Action(this.KeepActiveTabInView), DispatcherPriority.Loaded);
        }

        // ---- scroll-spy: keep the active tab in step with the reading position ----

        private void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Changes that move neither the position nor the extent need no work.
            if (e.VerticalChange == 0 && e.ExtentHeightChange == 0) return;

            try
            {
                // The in-document tab row scrolls away; a pinned duplicate takes over once
                // the row's natural position has passed under the top edge.
                var y = this.InlineTabs.TransformToAncestor(this.Scroller).Transform(new Point(0, 0)).Y;
                // The pinned copy shows only while the inline bar is visible and its top is above
                // the viewport; otherwise it collapses again.
                var pinned = y < 0 && this.InlineTabs.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
                if (this.PinnedTabs.Visibility != pinned)
                {
                    this.PinnedTabs.Visibility = pinned;

                    // The bar taking over must show the highlighted tab too.
                    if (pinned == Visibility.Visible)
                    {
                        this.Dispatcher.BeginInvoke(new Action(this.KeepActiveTabInView), DispatcherPriority.Loaded);
                    }
                }

                var vm = this.Vm;
                if (vm == null) return;

                // The last shown heading that has crossed the reading line wins.
                var reach = this.InlineTabs.ActualHeight + 24;
                var key = vm.Sections.Count > 0 ? vm.Sections[0].Key : null;
                foreach (var link in vm.Sections)
                {
                    var el = this.FindName("Section_" + link.Key) as FrameworkElement;
                    if (el == null || !this.IsShown(el)) continue;
                    if (el.TransformToAncestor(this.Scroller).Transform(new Point(0, 0)).Y <= reach) key = link.Key;
                }

                // At the bottom of the page the last section wins, even when its heading
                // cannot reach the reading line.
                if (this.Scroller.ScrollableHeight > 0 && this.Scroller.VerticalOffset >= this.Scroller.ScrollableHeight - 1 && vm.Sections.Count > 0)
                {
                    key = vm.Sections[vm.Sections.Count - 1].Key;
                }

                if (key != null) this.SetActive(key);
            }
            catch (InvalidOperationException) { /* not in the scroller's visual tree right now */ }
        }

        private bool IsShown(FrameworkElement el)
        {
            // The walk stops at the scroller. Any collapsed ancestor on the way, such as
            // LowerSections before it is revealed, hides the element.
            for (DependencyObject n = el; n != null && n != this.Scroller; n = VisualTreeHelper.GetParent(n))
            {
                var ui = n as UIElement;
                if (ui != null && ui.Visibility != Visibility.Visible) return false;
            }

            return true;
        }

        private void Link_Click(object sender, RoutedEventArgs e) => OpenHttps((sender as ButtonBase)?.Tag as string);

        private void Hyperlink_Click(object sender, RoutedEventArgs e) => OpenHttps((sender as Hyperlink)?.Tag as string);

        /// <summary>
        /// Outbound links are https only, so a malformed snapshot value can never hand a
        /// non-web scheme to the shell.
        /// </summary>
        private static void OpenHttps(string url)
        {
            // Relative URLs, unparseable strings and every scheme except https, including http,
            // are ignored.
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return;
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser; without it,
                // starting a URL fails.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Only the host is logged, not the full URL.
                Log.Warn($"Could not open {uri.Host}: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns team hosts into links that open their own character pages; a null callback
        /// switches the links off.
        /// </summary>
        public void EnableCharacterLinks(Action<string> open)
        {
            this._openCharacter = open;
            // The view model's flag follows whether a callback is present.
            if (this.Vm != null) this.Vm.CanOpenCharacters = open != null;
        }

        /// <summary>
        /// Wires the Build-screen handoff. The card button stays collapsed until a
        /// controller opts the page in.
        /// </summary>
        public void EnableBuildCard(Func<Action<string>, Task> open)
        {
            this._openBuildCard = open;
            this.BuildCardButton.Visibility = open != null ? Visibility.Visible : Visibility.Collapsed;
            // Switching the card off also clears any leftover status note.
            if (open == null) this.ShowBuildCardNote(null);
        }

        /// <summary>Sets or clears the dim status line under the card buttons.</summary>
        public void ShowBuildCardNote(string text)
        {
            // A null text is stored as empty, and any empty text collapses the line.
            this.BuildCardNote.Text = text ?? string.Empty;
            this.BuildCardNote.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void BuildCard_Click(object sender, RoutedEventArgs e)
        {
            var open = this._openBuildCard;
            if (open == null) return;

            // The button is disabled while the handoff runs, so a second click cannot start it
            // again. The finally block re-enables it even after a failure.
            this.BuildCardButton.IsEnabled = false;
            try
            {
                // The callee gets ShowBuildCardNote so it can post or clear status text while it
                // works.
                await open(this.ShowBuildCardNote);
            }
            catch (Exception ex)
            {
                Log.Warn($"Build card from the Characters header: {ex.Message}");
            }
            finally
            {
                this.BuildCardButton.IsEnabled = true;
            }
        }

        private void TeamHost_Click(object sender, RoutedEventArgs e)
        {
            var slug = (sender as ButtonBase)?.Tag as string;
            // Null or empty slugs are ignored; with no callback set, the click does nothing.
            if (slug != null && slug.Length > 0) this._openCharacter?.Invoke(slug);
        }

        /// <summary>
        /// Shows every team host. When keyboard focus is inside the page, it moves to the
        /// first newly shown host once the grown list has laid out, so keyboard users keep
        /// their place.
        /// </summary>
        private void MoreTeamHosts_Click(object sender, RoutedEventArgs e)
        {
            this.Vm?.ShowAllTeamHosts();

            // Focus is moved only when it was already inside the page, so mouse use does not pull
            // focus.
            if (!this.IsKeyboardFocusWithin) return;

            // This is deferred to Loaded priority so the newly shown hosts exist in the visual
            // tree.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var hosts = Descendants<ButtonBase>(this.TeamHostsList).Where(b => b.IsVisible).ToList();
                // Index TeamHostCap is the first host past the cap. When TeamHostCap or fewer are
                // visible, focus is left where it is.
                if (hosts.Count > CharacterOverviewViewModel.TeamHostCap) hosts[CharacterOverviewViewModel.TeamHostCap].Focus();
            }), DispatcherPriority.Loaded);
        }
    }
}
