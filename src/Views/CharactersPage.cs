using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GI_Subtitles.Common;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Services.Translation;
using GI_Subtitles.Views.Shell;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// Browsable list of a game's characters, filtered by search and element,
    /// with an overview of the selected one.
    /// </summary>
    public partial class CharactersPage : UserControl
    {
        internal enum PageState { Loading, Ready, Empty, Error }

        private GI_Subtitles.Services.Characters.CharacterCatalog _catalog = CharacterCatalog.Empty;
        private List<CharacterListItem> _items = new List<CharacterListItem>();
        private MatcherTranslationLookup _lookup;
        private string _loadedFor;
        private int _loadVersion;
        private int _selectionVersion;
        private string _shownId;          // the overview actually on screen
        private bool _hooked;             // the window's Closed is hooked once
        private object _translatedWith;

        // Injected seams. Null = read the host window's pack and game live.
        internal Func<OptimizedMatcher> PackSource { get; set; }
        internal Func<bool> PackReady { get; set; }
        internal Func<string> GameSource { get; set; }
        internal ITranslationLookup LookupOverride { get; set; }

        private Func<string, Task<CharacterCatalog>> _catalogSource = CharacterCatalogService.GetAsync;
        internal bool FetchImages { get; set; } = true;
        internal Func<Action<string>, Task> BuildCardSource { get; set; }

        private ICharacterPageHost _host;

        public CharactersPage()
        {
            InitializeComponent();
            ListSkeleton.ItemsSource = SkeletonWidths;
            // Seed surfaces straight away — first paint must not flash old colours.
            SyncPaletteWithApp();
            CharacterCatalogService.CatalogChanged += OnCatalogChanged;
            Loaded += (s, e) =>
            {
                // The host is resolved lazily, because Window.GetWindow returns null until the
                // page is in a window.
                _host ??= Window.GetWindow(this) as ICharacterPageHost;
                // _hooked makes sure the handler is added once, even though Loaded fires again
                // each time the page is re-added to the tree.
                if (_hooked || Window.GetWindow(this) is not { } w) return;
                _hooked = true;
                w.Closed += (ws, we) =>
                {
                    // The static event would otherwise keep this page alive after the window
                    // closes; timers are stopped for the same reason.
                    CharacterCatalogService.CatalogChanged -= OnCatalogChanged;
                    _packWatch?.Stop();
                    _skeletonTimer?.Stop();
                };
            };
        }

        private ICharacterPageHost Host => _host;

        private OptimizedMatcher Pack => PackSource != null ? PackSource() : Host?.CharacterPack;

        private bool IsPackReady => PackReady != null ? PackReady() : (Host?.IsCharacterPackReady ?? false);

        private string CurrentGame() => GameSource?.Invoke()
                                        ?? Host?.CharacterGame
                                        ?? Config.Get<string>("Game", "Genshin") ?? "Genshin";

        private ITranslationLookup Lookup() =>
            LookupOverride ?? (_lookup ??= new MatcherTranslationLookup(() => Pack));

        private void Page_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only on becoming visible; hiding the page triggers no work.
            if (e.NewValue is not bool visible || !visible) return;
            _host ??= Window.GetWindow(this) as ICharacterPageHost;
            var game = CurrentGame();
            FarmBlock.Refresh(game);
            // The pack's lifetime is the window's, not this page's — a pack that
            // arrived, or was swapped, while we were away needs just this much.
            if (!string.Equals(_loadedFor, game, StringComparison.OrdinalIgnoreCase) ||
                NeedsRetranslation(_translatedWith, Pack, IsPackReady))
                _ = LoadAsync(game);
        }

        /// <summary>
        /// A pack that lands after the list was built leaves untranslated tooltips
        /// behind.
        /// </summary>
        internal static bool NeedsRetranslation(object translatedWith, object current, bool currentReady) =>
            currentReady && !ReferenceEquals(translatedWith, current);

        private void OnCatalogChanged(string game)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (!string.Equals(game, CurrentGame(), StringComparison.OrdinalIgnoreCase)) return;
                // Clearing _loadedFor makes the next visibility change reload even for the same
                // game.
                _loadedFor = null;
                // Visible → reload now.
                if (IsVisible) _ = LoadAsync(game);
                // Hidden → the next Show reloads. Refreshing behind a page nobody
                // is looking at would churn RAM for nothing.
            });
        }

        private DispatcherTimer _packWatch;

        /// <summary>
        /// Checks once a second while the pack is missing, and rebuilds the list
        /// once it lands so the tooltips get translated.
        /// </summary>
        private void WatchForPack()
        {
            // Only one watcher at a time; a pack that became usable mid-load is picked up on the first tick.
            if (_packWatch != null) return;
            _packWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _packWatch.Tick += (s, e) =>
            {
                // While hidden the timer keeps ticking but does nothing; the reload happens on the
                // first tick once the page is visible again.
                if (!IsVisible || !NeedsRetranslation(_translatedWith, Pack, IsPackReady)) return;
                _packWatch.Stop();
                _packWatch = null;
                _ = LoadAsync(CurrentGame());
            };
            _packWatch.Start();
        }

        internal async Task LoadAsync(string game, Func<string, Task<CharacterCatalog>> catalogSource = null)
        {
            if (catalogSource != null) _catalogSource = catalogSource;
            // Each load takes a new version; any async result whose captured version no longer
            // matches _loadVersion is dropped, so only the latest LoadAsync may touch the page.
            var version = ++_loadVersion;
            _loadedFor = game;
            // The pack this build used — NOT IsPackReady against the *current* one.
            // A pack that lands while the build is in flight must still count as
            // missing for this result.
            var translatedWith = IsPackReady ? Pack : null;
            // Falls back to _shownId so a reload keeps the overview's character even when the list
            // had no selection of its own.
            var selectedId = (CharacterList.SelectedItem as CharacterListItem)?.Id ?? _shownId;
            var elementKey = (ElementFilter.SelectedItem as CharacterElementFilterItem)?.Key;

            // Skeletons only ever replace a blank page. A reload that lands quickly
            // would otherwise flash a ghost list over content that was already there.
            if (_items.Count == 0) ShowStateSoon(PageState.Loading, version);  // first paint only

            try
            {
                var lookup = Lookup();
                var icons = CharacterImageCache.ForGame(game);
                var source = _catalogSource;

                // Catalog read, item building, sorting and folding all run off the UI thread; only
                // plain data comes back, and UI controls are touched after the await.
                var (catalog, list, elements) = await Task.Run(async () =>
                {
                    var catalog = await source(game).ConfigureAwait(false);

                    var list = catalog.Characters.Select(c => MakeItem(c, catalog, lookup, icons))
                                      .OrderBy(i => i.Display, StringComparer.CurrentCultureIgnoreCase).ToList();
                    return (catalog, list, filters: MakeFilters(catalog, lookup));
                });

                // A newer LoadAsync started while this one awaited; its result wins and this one
                // changes nothing, not even _catalog or _items.
                if (version != _loadVersion) return;

                _catalog = catalog;
                _items = list;
                // Stored only once the build is committed, so NeedsRetranslation compares against
                // the pack this list was really built with.
                _translatedWith = translatedWith;
                // The listing was built without the pack — wait for it.
                if (translatedWith == null) WatchForPack();

                // An empty catalog still replaces _items and _translatedWith above, so the next
                // show does not rebuild for no reason.
                if (catalog.IsEmpty)
                {
                    // An unreadable catalog is an error; one that simply lists
                    // nobody is empty.
                    var unreadable = CharacterCatalogService.StateOf(game) == CatalogLoadState.Unreadable;
                    ShowState(unreadable ? PageState.Error : PageState.Empty);
                    return;
                }

                // A new list starts a fresh overview; the element filter carries
                // over when the new list still has that element.
                OverviewHost.Content = null;
                _shownId = null;
                ElementFilter.ItemsSource = elements;
                ElementFilter.SelectedItem = elements.FirstOrDefault(f =>
                    string.Equals(f.Key, elementKey, StringComparison.OrdinalIgnoreCase));
                // ShowState(Ready) decides DetailSkeleton from OverviewHost.Content, which was
                // just nulled, so the detail skeleton shows until a selection builds an overview.
                ShowState(PageState.Ready);  // before ApplyFilter — ShowState drives the skeletons
                ApplyFilter();

                var shown = CharacterList.ItemsSource as IList<CharacterListItem>;
                // Prefer the previously selected id; if the filters hide it or it no longer
                // exists, the first visible item is chosen so the overview is never left blank.
                var pick = shown?.FirstOrDefault(i => i.Id == selectedId)
                        ?? shown?.FirstOrDefault();
                if (pick != null)
                {
                    CharacterList.SelectedItem = pick;
                    CharacterList.ScrollIntoView(pick);
                }

                // Fire-and-forget: FetchListIconsAsync catches and logs its own failures, and the
                // version it carries stops a stale fetch from writing icons into a newer list.
                if (FetchImages) _ = FetchListIconsAsync(list, icons, version);
            }
            catch (Exception ex)
            {
                Logger.Log.Warn($"Characters page load failed: {ex.Message}");
                // A stale load that fails stays silent, so it cannot cover a newer, successful one
                // with the error state.
                if (version == _loadVersion) ShowState(PageState.Error);
            }
        }

        // Shorter than this and you see only the fade — and the page comes alive a
        // frame after first paint, which reads as jank rather than loading.
        private DispatcherTimer _skeletonTimer;
        /// <summary>
        /// The skeleton appears only if the load is still unfinished after SkeletonDelay (150 ms);
        /// a load that lands sooner never shows one.
        /// </summary>
        private void ShowStateSoon(PageState state, int version)
        {
            _skeletonTimer?.Stop();
            _skeletonTimer = new DispatcherTimer { Interval = SkeletonDelay };
            _skeletonTimer.Tick += (s, e) =>
            {
                _skeletonTimer.Stop();
                // Checks both the version and an empty list: a newer load, or one that already
                // filled _items, cancels this skeleton.
                if (version == _loadVersion && _items.Count == 0) ShowState(state);
            };
            _skeletonTimer.Start();
        }
        private static readonly double[] SkeletonWidths = { 118, 84, 132, 96, 74, 124, 104, 90, 128, 82 };
        private static readonly TimeSpan SkeletonDelay = TimeSpan.FromMilliseconds(150);
        private static readonly TimeSpan SelectionSettle = TimeSpan.FromMilliseconds(90);

        internal PageState State { get; private set; }

        internal void ShowState(PageState state)
        {
            State = state;
            // Any non-loading state cancels a pending skeleton so it cannot pop up over finished
            // content.
            if (state != PageState.Loading) _skeletonTimer?.Stop();
            // No visibility animation on any of them: looping a DoubleAnimation on a
            // skeleton element keeps it dirty, and an active clock holds
            // UIElement.Visibility — every assignment below would be silently
            // reverted. Remove() clears the clock as well as the flag.
            var browser = state is PageState.Ready or PageState.Loading;
            Browser.Visibility  = browser ? Visibility.Visible : Visibility.Collapsed;
            EmptyState.Visibility = state == PageState.Empty ? Visibility.Visible : Visibility.Collapsed;
            ErrorState.Visibility = state == PageState.Error ? Visibility.Visible : Visibility.Collapsed;
            SetSkeleton(ListSkeleton, state == PageState.Loading);
            SetSkeleton(DetailSkeleton, state == PageState.Loading ||
                (state == PageState.Ready && OverviewHost.Content == null));
            // Hidden rather than Collapsed keeps the list's layout slot, so the skeleton sits in
            // the same space the list will fill.
            CharacterList.Visibility = state == PageState.Loading ? Visibility.Hidden : Visibility.Visible;
            // "Loading…" over the top of a skeleton would say the same thing twice.
            if (state == PageState.Loading) CountText.Text = "";
        }

        /// <summary>
        /// One pulse storyboard shimmers every skeleton at once. Removing a clock
        /// is the only order-independent way to let the control drive visibility;
        /// state changes go through ShowState and nothing else.
        /// </summary>
        private void SetSkeleton(FrameworkElement skeleton, bool on)
        {
            // Idempotent: calling with the current state neither restarts nor removes the
            // storyboard.
            if (on == (skeleton.Visibility == Visibility.Visible)) return;
            skeleton.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            var sb = (Storyboard)FindResource("Pulse");
            // Begin with handoff control enabled so this element's clock can later be removed on
            // its own without touching the other skeleton.
            if (on) sb.Begin(skeleton, true);
            else sb.Remove(skeleton);
        }

        // ---- building ------------------------------------------------------

        private static CharacterListItem MakeItem(CharacterRecord c, CharacterCatalog catalog,
                                                  ITranslationLookup lookup, CharacterImageCache icons)
        {
            // One art style, so every character wears its element's colour.
            var gloss = CharacterNames.Gloss(c.Name, s => lookup.TryTranslateExact(s, out var h) ? h : null);
            var hue = ElementPalette.For(catalog.Game, c.Element);
            var rarity = CharacterOverviewBuilder.RarityText(catalog.Game, c.Rarity);
            var iconUrl = catalog.IconUrl(IconKind.Character, c.Icon);
            return new CharacterListItem
            {
                Id = c.Id,
                Display = gloss.Length == 0 ? c.Name : $"{c.Name} ({gloss})",
                Name = c.Name,
                Gloss = gloss,
                Initial = CharacterOverviewViewModel.InitialOf(c.Name),
                Rarity = rarity.Length == 1 && char.IsLetter(rarity[0]) ? rarity   // a letter grade
                       : c.Rarity > 0 ? $"{c.Rarity}★" : "",
                RarityTier = CharacterOverviewViewModel.Tier(catalog.Game, c.Rarity),
                ElementKey = c.Element ?? "",
                ElementFill = ElementPalette.Brush(hue, 0xFF),
                ElementInk  = ElementPalette.Brush(ElementPalette.InkOn(hue), 0xFF),
                ElementSoft = ElementPalette.Brush(hue, 0x40),
                // The chip's rest tint — the hover's at half strength.
                ElementWash = ElementPalette.Brush(hue, 0x1F),
                IconUrl = iconUrl,
                // Synchronous: icons already on disk show on first paint.
                IconPath = icons.CachedPathOrNull(iconUrl),
                // Fold once: ApplyFilter runs on every keystroke.
                SearchKey = CharacterNames.FoldForSearch(c.Name + " " + gloss),
            };
        }

        private static List<CharacterElementFilterItem> MakeFilters(CharacterCatalog catalog, ITranslationLookup lookup)
        {
            return catalog.Characters
                .Select(c => c.Element)
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(ElementPalette.Order)
                .ThenBy(e => e, StringComparer.OrdinalIgnoreCase)
                .Select(e => new CharacterElementFilterItem
                {
                    Key = e,
                    Label = lookup.TryTranslateExact(e, out var label) && !string.IsNullOrWhiteSpace(label)
                        ? label : e,
                    // The dot's own swatch.
                    Fill = ElementPalette.Brush(ElementPalette.For(catalog.Game, e), 0xFF),
                }).ToList();
        }

        /// <summary>
        /// Fetches the list icons that are not cached yet; each lands on the UI
        /// thread unless a newer load has replaced the list.
        /// </summary>
        private async Task FetchListIconsAsync(IReadOnlyList<CharacterListItem> items,
                                               CharacterImageCache icons, int version)
        {
            try
            {
                // Only items with a URL and no cached path are fetched; ToList fixes the set
                // before any callback can change IconPath.
                await Task.WhenAll(items.Where(i => i.IconPath == null && i.IconUrl != null).ToList()
                    .Select(async item =>
                    {
                        var path = await icons.GetAsync(item.IconUrl).ConfigureAwait(false);
                        if (path == null) return;
                        Dispatcher.BeginInvoke(() =>
                        {
                            // IconPath is assigned on the UI thread, and only while this list is
                            // still current.
                            if (version == _loadVersion) item.IconPath = path;
                        });
                    })).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Log.Warn($"Character icons: {ex.Message}");
            }
        }

        // ---- search / filter / selection ----------------------------------

        private void ApplyFilter()
        {
            var q = CharacterNames.FoldForSearch(SearchBox.Text ?? "");
            var element = (ElementFilter.SelectedItem as CharacterElementFilterItem)?.Key;
            FilterClear.Visibility = element == null ? Visibility.Collapsed : Visibility.Visible;
            var shown = _items.Where(i =>
                    (q.Length == 0 || i.SearchKey.Contains(q)) &&
                    (element == null || string.Equals(i.ElementKey, element, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            CharacterList.ItemsSource = shown;
            // NoResults is for a filter that matched nothing; a catalog with no characters goes to
            // the Empty state instead.
            NoResults.Visibility = shown.Count == 0 && _items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // With nothing to select, no overview will be built, so the detail skeleton would
            // otherwise stay on forever.
            if (shown.Count == 0 && OverviewHost.Content == null) SetSkeleton(DetailSkeleton, false);
            CountText.Text = shown.Count == _items.Count
                ? string.Format(CultureInfo.CurrentCulture, L("Char_Count_Format", "{0} characters"), _items.Count)
                : string.Format(CultureInfo.CurrentCulture, L("Char_CountFiltered_Format", "{0} of {1}"), shown.Count, _items.Count);

            // Rebinding ItemsSource drops the selection; the character on screen is selected again
            // if it is still in the filtered list. If it is not, the overview stays as it was.
            var keep = shown.FirstOrDefault(i => i.Id == _shownId);
            if (keep != null) CharacterList.SelectedItem = keep;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var empty = string.IsNullOrEmpty(SearchBox.Text);
            SearchPlaceholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            SearchClear.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            ApplyFilter();
        }

        private void ElementFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
            ApplyFilter();

        // A ListBox won't untick what it selected — a second click on the chip
        // must clear it anyway. Walk up from the click to find which row took it.
        private void ElementFilter_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked visual until the first ListBoxItem or the ListBox itself;
            // a click on empty panel space reaches ElementFilter and does nothing.
            for (var d = e.OriginalSource as DependencyObject; d != null && d != ElementFilter; d = VisualTreeHelper.GetParent(d))
            {
                if (d is not ListBoxItem item) continue;
                if (item.IsSelected)
                {
                    ElementFilter.SelectedItem = null;
                    // Handled stops the ListBox from selecting the same item again after the
                    // clear.
                    e.Handled = true;
                }
                return;
            }
        }

        private void FilterClear_Click(object sender, RoutedEventArgs e) =>
            ElementFilter.SelectedItem = null;

        private void SearchClear_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Clear();
            SearchBox.Focus();
        }

        /// <summary>
        /// Back to the full list: both filters go, and the cursor goes back
        /// in search so typing can start again at once.
        /// </summary>
        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            ElementFilter.SelectedItem = null;
            SearchBox.Clear();
            SearchBox.Focus();
        }

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            // Invalidate makes the service fetch fresh data rather than return the cached failure;
            // _loadedFor is cleared for the same effect on the next show.
            CharacterCatalogService.Invalidate(CurrentGame());
            _loadedFor = null;
            _ = LoadAsync(CurrentGame());
        }

        private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+F jumps to search; Esc from the overview goes back to the list.
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && OverviewHost.IsKeyboardFocusWithin)
            {
                FocusList();
                e.Handled = true;
            }
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                case Key.Down:
                    FocusList(); e.Handled = true; break;
                // Esc with an empty box falls through, so Page_PreviewKeyDown and outer handlers
                // still see it.
                case Key.Escape when SearchBox.Text.Length > 0:
                    SearchBox.Clear(); e.Handled = true; break;
            }
        }

        // Enter or → moves into the overview. Handled only if focus actually
        // moved, so a dead end doesn't swallow the key.
        private void CharacterList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Right) return;
            if (OverviewHost.Content is UIElement detail &&
                detail.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)))
                e.Handled = true;
        }

        private void FocusList()
        {
            if (CharacterList.Items.Count == 0) return;
            // With nothing selected, the first item is selected so focus has a row to land on.
            CharacterList.SelectedIndex = CharacterList.SelectedIndex < 0 ? 0 : CharacterList.SelectedIndex;
            if (CharacterList.SelectedItem is { } sel) CharacterList.ScrollIntoView(sel);
            // UpdateLayout realises the container after ScrollIntoView; without it
            // ContainerFromItem can return null for a virtualised row, and focus would fall back
            // to the ListBox.
            CharacterList.UpdateLayout();
            if (CharacterList.ItemContainerGenerator.ContainerFromItem(CharacterList.SelectedItem) is ListBoxItem box)
                box.Focus();
            else
                CharacterList.Focus();
        }

        // ---- detail --------------------------------------------------------

        private async void CharacterList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (CharacterList.SelectedItem is not CharacterListItem item) return;
                // Reselecting the character already shown, for example by ApplyFilter restoring
                // the selection, builds nothing.
                if (item.Id == _shownId) return;
                var catalog = _catalog;
                if (catalog.Find(item.Id) is not { } record) return;

                // Each selection bumps _selectionVersion; every await below is followed by a
                // check, so only the newest selection may touch OverviewHost.
                var version = ++_selectionVersion;
                // Arrow-key auditioning would otherwise build dozens of overviews a second.
                if (_shownId != null) await Task.Delay(SelectionSettle);
                if (version != _selectionVersion) return;

                var lookup = Lookup();
                var icons = CharacterImageCache.ForGame(CurrentGame());
                var model = await Task.Run(() =>
                {
                    // NO build card: fetching one means waiting on a network
                    // the user never asked for. The card comes only when they click.
                    var m = CharacterOverviewBuilder.Build(record, catalog, lookup, null);
                    CharacterIcons.ApplyCached(m, icons);
                    // Warm on the worker that already built it.
                    CharacterOverviewViewModel.PrepareVisuals(m);
                    return m;
                });
                // The builder may return null; in that case the previous overview stays.
                if (version != _selectionVersion || model == null) return;

                _shownId = item.Id;
                OverviewHost.Content = Overview(model);
                SetSkeleton(DetailSkeleton, false);

                // Rebuild only when missing icons were actually fetched.
                if (!FetchImages) return;
                if (!await CharacterIcons.FetchMissingAsync(model, icons)) return;
                if (version != _selectionVersion) return;

                // Icons changed — the prepared visuals go too, or the panel keeps the
                // pre-fetch images. One worker hop covers every panel.
                await Task.Run(() => CharacterOverviewViewModel.PrepareVisuals(model));
                if (version != _selectionVersion) return;
                // The rebuilt view starts at the top, so the old scroll offset is read before the
                // content is replaced.
                var offset = (OverviewHost.Content as CharacterOverviewView)?.VerticalOffset ?? 0;
                var view = Overview(model);
                OverviewHost.Content = view;
                // Restored at Loaded priority once layout has run; skipped if the user already
                // scrolled the new view.
                Dispatcher.BeginInvoke(() => { if (view.VerticalOffset < 1) view.ScrollTo(offset); },
                                       DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                Logger.Log.Warn($"Character page failed: {ex.Message}");
            }
        }

        private CharacterOverviewView Overview(CharacterOverviewModel model)
        {
            var view = new CharacterOverviewView(model);
            view.EnableCharacterLinks(id => OpenCharacter(id));
            // An injected card source first, else the host window's.
            var openCard = BuildCardSource;
            if (openCard == null && Host is { } host) openCard = host.OpenBuildCardAsync;
            if (openCard != null)
            {
                // The card job reports through ShowBuildCardNote, not through this view, so a note
                // still shows after the overview is replaced.
                view.EnableBuildCard(_ => openCard(ShowBuildCardNote));
                // Carries a note from an earlier card job into the freshly built view.
                view.ShowBuildCardNote(_buildCardNote);
            }
            return view;
        }

        private string _buildCardNote;

        /// <summary>
        /// The card job reports here rather than to a view instance, so the note
        /// lands on whichever overview is on screen; an overview built later
        /// shows the stored note.
        /// </summary>
        private void ShowBuildCardNote(string text)
        {
            _buildCardNote = text;
            (OverviewHost.Content as CharacterOverviewView)?.ShowBuildCardNote(text);
        }

        /// <summary>
        /// Jump to a character by id — a tile inside another character's
        /// overview navigates here. Search and the element filter are lifted so
        /// the target is always in the list. Returns false for an id with no record.
        /// </summary>
        internal bool OpenCharacter(string id)
        {
            var target = _items.FirstOrDefault(i => i.Id == id);
            if (target == null) return false;

            var shown = CharacterList.ItemsSource as IEnumerable<CharacterListItem>;
            // Lifting filters only when the target is hidden keeps the user's search intact when
            // it already shows the target.
            if (shown == null || !shown.Contains(target))
            {
                // Clear BOTH ways, and let ApplyFilter finish the job: setting
                // SelectedItem first and filtering after would leave a stale
                // selection chasing an item the filter already hid.
                ElementFilter.SelectedItem = null;
                SearchBox.Clear();
                ApplyFilter();
            }
            CharacterList.SelectedItem = target;
            CharacterList.ScrollIntoView(target);
            return true;
        }

        // ---- colours ---------------------------------------------------

        /// <summary>
        /// Picks the light or dark character palette to match the app's background
        /// colour, when that colour can be found.
        /// </summary>
        public void SyncPaletteWithApp()
        {
            // A missing BgColor, or one that is not a Color, leaves the palette unchanged.
            if (TryFindResource("BgColor") is Color surface) UsePalette(IsDarkSurface(surface));
        }

        /// <summary>
        /// THE test for "dark": Rec. 709 luma of the surface below mid-grey.
        /// </summary>
        internal static bool IsDarkSurface(Color c) =>
            c.R * 0.2126 + c.G * 0.7152 + c.B * 0.0722 < 128;

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            // Into a live tree: the app's colours are only reachable once there
            // is a parent.
            if (VisualParent != null) SyncPaletteWithApp();
        }

        /// <summary>
        /// Swaps the character palette dictionary and rebuilds the open overview,
        /// whose brushes are resolved when it is built.
        /// </summary>
        public void UsePalette(bool dark)
        {
            var uri = (dark ? "CharacterPaletteDark.xaml" : "CharacterPaletteLight.xaml");
            var merged = Resources.MergedDictionaries;
            var existing = merged.FirstOrDefault(d => d.Source?.OriginalString.Contains("CharacterPalette") == true);
            // Already on the wanted palette: no swap and no redraw of the overview.
            if (existing?.Source.OriginalString.EndsWith(uri, StringComparison.Ordinal) == true) return;

            var next = new ResourceDictionary { Source = new Uri($"pack://application:,,,/{typeof(CharactersPage).Assembly.GetName().Name};component/Resources/{uri}") };
            // Replaced in place, so the palette keeps its position among the merged dictionaries
            // and only one palette is ever merged.
            if (existing != null) merged[merged.IndexOf(existing)] = next;
            else merged.Add(next);

            if (OverviewHost.Content is CharacterOverviewView view &&
                view.DataContext is CharacterOverviewViewModel vm)
            {
                var offset = view.VerticalOffset;
                var redrawn = Overview(vm.Model);
                OverviewHost.Content = redrawn;
                // The redrawn view has no layout yet, so the scroll waits until Loaded priority.
                Dispatcher.BeginInvoke(() => redrawn.ScrollTo(offset), DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// A localized string from the resources, or the fallback when the key
        /// is missing.
        /// </summary>
        private string L(string key, string fallback) =>
            TryFindResource(key) is string s ? s : fallback;
    }
}
