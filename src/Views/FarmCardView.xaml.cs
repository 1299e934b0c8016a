/*
 * Code-behind for a WPF card that presents a Today board, with a view model wrapping optional farm
 * data, and reports user actions through events. Show sets the DataContext and collapses or
 * reveals sections from the model's flags. ApplyAccent and UsePalette share the _accent and _dark
 * fields, and both end in RefreshAccent, which rewrites the local Char_Accent brush and the header
 * glow. PlayEntrance gives each visible row a staggered fade-and-rise, and the click handlers
 * raise events, most of them raising Interacted first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GI_Subtitles.Views
{
    public partial class FarmCardView : UserControl
    {
        /// <summary>
        /// Element i starts after 60 + 35·i ms, so the seventh element (index 6) waits 270 ms.
        /// </summary>
        private static readonly Duration EntranceOffset = TimeSpan.FromMilliseconds(60);
        private static readonly Duration EntranceStagger = TimeSpan.FromMilliseconds(35);
        /// <summary>
        /// The fade lasts 240 ms but the rise lasts 320 ms, so movement finishes after the element
        /// is fully opaque.
        /// </summary>
        private static readonly Duration EntranceDuration = TimeSpan.FromMilliseconds(240);
        private static readonly Duration EntranceTravel = TimeSpan.FromMilliseconds(320);
        private static readonly EasingFunctionBase EntranceEase = new CubicEase
        {
            EasingMode = EasingMode.EaseOut
        };

        private Color _accent = Colors.Goldenrod;
        /// <summary>
        /// Starts dark, so the constructor's ApplyAccent writes a local Char_Accent brush.
        /// </summary>
        private bool _dark = true;

        public event EventHandler CloseRequested;
        public event EventHandler DontShowRequested;
        public event EventHandler AddUidRequested;
        public event EventHandler FullListRequested;
        public event Action<string> LinkRequested;
        public event EventHandler Interacted;

        public FarmCardView()
        {
            InitializeComponent();
            ApplyAccent("Genshin");
        }

        /// <summary>
        /// Null when the DataContext is empty or is not a TodayCardViewModel.
        /// </summary>
        public FarmCardViewModel ViewModel => (DataContext as TodayCardViewModel)?.Farm;

        /// <summary> Present the board, packaged farm-only. </summary>
        public void Show(FarmCardViewModel vm) => Show(vm == null ? null : new TodayCardViewModel(vm));

        /// <summary> Present the Today board — refresh in place, never dismiss. </summary>
        public void Show(TodayCardViewModel vm)
        {
            DataContext = vm;
            // A null model or null Eyebrow leaves the previous eyebrow text on screen.
            if (vm?.Eyebrow != null) EyebrowText.Text = vm.Eyebrow;

            var farmVisibility = vm?.HasFarm == true ? Visibility.Visible : Visibility.Collapsed;
            WeekStrip.Visibility = farmVisibility;
            WeekBlock.Visibility = farmVisibility;
            // With a null model the week sections collapse but the reset chip stays visible.
            ResetChip.Visibility = vm == null || vm.HasReset ? Visibility.Visible : Visibility.Collapsed;
            TipLine.Visibility = string.IsNullOrEmpty(vm?.Tip) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary> Re-tint the accent per game and rebuild the glow brush
        /// for the header halo. </summary>
        public void ApplyAccent(string game)
        {
            _accent = GameAccents.For(game);
            RefreshAccent();
        }

        /// <summary> Swap the local palette dictionary for a theme flip and
        /// refresh the accent and glow. </summary>
        public void UsePalette(bool dark)
        {
            _dark = dark;
            var uri = dark ? "CharacterPaletteDark.xaml" : "CharacterPaletteLight.xaml";
            Collection<ResourceDictionary> merged = Resources.MergedDictionaries;
            // Only the first merged dictionary whose Source mentions CharacterPalette is treated
            // as the current palette.
            ResourceDictionary current =
                merged.FirstOrDefault(d => d.Source?.OriginalString.Contains("CharacterPalette") == true);
            // Skips reloading when the requested palette is already merged; the match is an
            // ordinal suffix test on the Source string.
            if (current?.Source.OriginalString.EndsWith(uri, StringComparison.Ordinal) != true)
            {
                var swapped = new ResourceDictionary
                {
                    Source = new Uri("pack://application:,,,/" +
                        typeof(FarmCardView).Assembly.GetName().Name +
                        ";component/Resources/" + uri),
                };
                // Replacing at the same index keeps the palette's precedence among merged
                // dictionaries; inserting at 0 gives it the lowest precedence, since later merged
                // dictionaries win lookups.
                if (current != null)
                    merged[merged.IndexOf(current)] = swapped;
                else
                    merged.Insert(0, swapped);
            }
            // Runs even when no swap happened, so the Char_Accent entry always matches the current
            // _dark value.
            RefreshAccent();
        }

        private void RefreshAccent()
        {
            // In the light palette the local accent is dropped so the palette's own one applies.
            if (_dark)
            {
                var accentBrush = new SolidColorBrush(_accent);
                // Frozen brushes cannot be modified afterwards and can be shared by every element
                // that resolves the resource.
                accentBrush.Freeze();
                Resources["Char_Accent"] = accentBrush;
            }
            else
            {
                Resources.Remove("Char_Accent");
            }

            // The outer stop is the same colour at zero alpha, so the halo fades to transparent
            // instead of shifting hue.
            var glow = new RadialGradientBrush(
                _accent,
                Color.FromArgb(0, _accent.R, _accent.G, _accent.B));
            glow.Freeze();
            Glow.Fill = glow;
            Glow.Opacity = _dark ? 0.22 : 0.16;
        }

        /// <summary> Size the countdown bar: null hides the track, otherwise
        /// the fraction of the reset window remaining. </summary>
        public void SetCountdown(double? fraction)
        {
            if (fraction == null)
            {
                CountdownTrack.Visibility = Visibility.Collapsed;
                return;
            }
            CountdownTrack.Visibility = Visibility.Visible;
            // Reads ActualWidth at call time, so a call before layout yields a zero-width bar.
            // With a 200-wide track, 0.25 gives 50 and 1.3 is clamped to give 200.
            CountdownBar.Width = Math.Max(
                0, CountdownTrack.ActualWidth * Math.Clamp(fraction.Value, 0, 1));
        }

        /// <summary> One-shot on-show choreography: a short staggered
        /// opacity-plus-rise across the Today rows, gated on the system
        /// animation preference. Steady state opacity settles at 1. </summary>
        public void PlayEntrance()
        {
            // With animations turned off, elements keep their current opacity and transform.
            if (!SystemParameters.ClientAreaAnimation) return;

            // The index advances even for collapsed elements, which Rise skips, so a hidden row
            // still leaves a 35 ms gap in the stagger.
            var index = 0;
            Rise(DayTitle, index++);
            Rise(WeekBlock, index++);
            foreach (var card in Containers(SectionList)) Rise(card, index++);
            foreach (var tile in Containers(BookTiles)) Rise(tile, index++);
            foreach (var row in Containers(RowList)) Rise(row, index++);
            Rise(PlayerNote, index++);
            Rise(TipLine, index);
        }

        /// <summary>
        /// Items without a generated container are skipped, because ContainerFromIndex returns null
        /// for them.
        /// </summary>
        private static IEnumerable<FrameworkElement> Containers(ItemsControl list)
        {
            for (var i = 0; i < list.Items.Count; i++)
                if (list.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement container)
                    yield return container;
        }

        private static void Rise(UIElement element, int index)
        {
            if (element == null || element.Visibility != Visibility.Visible) return;

            var delay = TimeSpan.FromMilliseconds(
                EntranceOffset.TimeSpan.TotalMilliseconds +
                index * EntranceStagger.TimeSpan.TotalMilliseconds);
            // Replaces any existing RenderTransform on the element and starts it 8 units below its
            // resting place.
            var rise = new TranslateTransform(0, 8);
            element.RenderTransform = rise;
            // The animations do not apply until BeginTime, so the base opacity of 0 keeps the
            // element hidden during its delay.
            element.Opacity = 0;
            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, EntranceDuration)
            {
                BeginTime = delay,
                EasingFunction = EntranceEase,
            });
            rise.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, EntranceTravel)
            {
                BeginTime = delay,
                EasingFunction = EntranceEase,
            });
        }

        /// <summary>
        /// Close and don't-show do not raise Interacted, unlike the other actions.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
            => CloseRequested?.Invoke(this, EventArgs.Empty);

        private void DontShowButton_Click(object sender, RoutedEventArgs e)
            => DontShowRequested?.Invoke(this, EventArgs.Empty);

        private void AddUidButton_Click(object sender, RoutedEventArgs e)
        {
            Interacted?.Invoke(this, EventArgs.Empty);
            AddUidRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Line_Click(object sender, MouseButtonEventArgs e)
        {
            // Reacts only when the clicked element's DataContext is a LineVm marked IsLink, and
            // the listener receives just its Url.
            if (!(sender is FrameworkElement { DataContext: TodayCardViewModel.LineVm { IsLink: true } line }))
                return;
            Interacted?.Invoke(this, EventArgs.Empty);
            LinkRequested?.Invoke(line.Url);
        }

        private void LineLink_Click(object sender, RoutedEventArgs e)
        {
            // Unlike Line_Click, this ignores IsLink and needs only a non-empty Url.
            if (!(sender is FrameworkElement { DataContext: TodayCardViewModel.LineVm { Url: { Length: > 0 } } line }))
                return;
            Interacted?.Invoke(this, EventArgs.Empty);
            LinkRequested?.Invoke(line.Url);
        }

        private void FullListButton_Click(object sender, RoutedEventArgs e)
        {
            Interacted?.Invoke(this, EventArgs.Empty);
            FullListRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
