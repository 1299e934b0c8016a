using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using static GI_Subtitles.Common.Logger;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.QuickTranslate;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Rect = System.Windows.Rect;
using Screen = System.Windows.Forms.Screen;
using Size = System.Windows.Size;
using TextAlignment = System.Windows.TextAlignment;
using TextWrapping = System.Windows.TextWrapping;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// Non-activating popup showing the quick-translate result over the game.
    /// </summary>
    public partial class QuickTranslatePopup : Window
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;
        private static readonly IntPtr HWND_TOPMOST = new(-1);

        private readonly IReadOnlyList<QuickTranslateSegment> _segments;
        private readonly QuickTranslateSettings _settings;
        // The selection in physical pixels; the popup is sized and placed relative to it.
        private readonly Rectangle _selectionPx;
        private readonly Rectangle _workAreaPx;
        private readonly QuickTranslateDismissal _dismissal;
        private readonly Stopwatch _clock = new();
        // Per-line marks from the context; empty until a character is attached.
        private IReadOnlyList<LineMark> _marks = Array.Empty<LineMark>();
        private readonly DispatcherTimer _timer;
        private IntPtr _hwnd;
        private bool _userMoved;
        private bool _closing;

        // Overview mode, attached after construction: the app's own character UI, not a copy of it.
        private Func<string>? _overviewText;
        private QuickTranslateContext? _context;
        private CharacterOverviewView? _overview;
        // The window that was foreground before the user clicked in, restored on close so the popup
        // never takes the game's place in the foreground.
        private IntPtr _returnFocusTo = IntPtr.Zero;

        public QuickTranslatePopup(
            IReadOnlyList<QuickTranslateSegment> segments,
            QuickTranslateSettings settings,
            Rectangle selectionPx)
        {
            InitializeComponent();
            // The accent follows the configured game.
            ApplyGameAccent(Config.Get("Game", "Genshin"));

            _segments = segments ?? Array.Empty<QuickTranslateSegment>();
            // With no settings, the default seconds and font size are used.
            _settings = settings ?? QuickTranslateSettings.FromValues(null, QuickTranslateSettings.DefaultSeconds, QuickTranslateSettings.DefaultFontSize);
            _selectionPx = selectionPx;

            var screen = Screen.FromRectangle(selectionPx);
            _workAreaPx = screen.WorkingArea;
            double scale = SafeScale(screen);

            // Never taller than 70% of the work area.
            MaxHeight = Math.Max(160, _workAreaPx.Height * 0.7 / scale);
            // The width cap is the work area width in DIPs minus 16, limited to the range 300 to
            // 760. The window may then grow to 40 DIPs wider than the selection, with at least
            // 380, but never past that cap.
            double workDips = Math.Max(300, Math.Min(760, _workAreaPx.Width / scale - 16));
            MaxWidth = Math.Min(workDips, Math.Max(380, selectionPx.Width / scale + 40));

            // The reading time comes from the number of characters actually shown: the translation
            // for matched lines and the source for unmatched ones. A dismissal that starts pinned
            // hides both the countdown and the pin control.
            _dismissal = new QuickTranslateDismissal(ReadingTime.Compute(VisibleCharCount(), _settings));
            if (_dismissal.IsPinned)
            {
                CountdownTrack.Visibility = Visibility.Collapsed;
                PinButton.Visibility = Visibility.Collapsed;
            }

            RenderTranslation();

            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
            _timer.Tick += Timer_Tick;
            SourceInitialized += OnSourceInitialized;
            Loaded += OnLoaded;
            // After the user drags the popup, it keeps that position even when its size changes.
            SizeChanged += (_, e) => { if (!_userMoved) Place(e.NewSize); };
            MouseEnter += (_, _) => _dismissal.Pause();
            MouseLeave += (_, _) => _dismissal.Resume();
            Closed += (_, _) =>
            {
                _timer.Stop();
                if (_returnFocusTo != IntPtr.Zero)
                    SetForegroundWindow(_returnFocusTo);
            };
        }

        /// <summary>Physical rect of the popup at the current DPI, excluded from hit tests.</summary>
        public Rectangle PhysicalBounds
        {
            get
            {
                // Before the handle exists, or if the call fails, this returns an empty rectangle.
                if (_hwnd == IntPtr.Zero || !GetWindowRect(_hwnd, out var rect))
                    return Rectangle.Empty;
                return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            }
        }

        /// <summary>
        /// Sets the frozen accent brush for the given game under the <c>Char_Accent</c> resource key.
        /// </summary>
        internal void ApplyGameAccent(string game)
        {
            var accent = new SolidColorBrush(GameAccents.For(game));
            accent.Freeze();
            Resources["Char_Accent"] = accent;
        }

        // ---- Embed the same character overview the main window shows ----

        /// <summary>
        /// Hosts the app's <see cref="CharacterOverviewView"/> and attaches the context strip.
        /// If the previous context was expanded, the new one opens expanded too and keeps the
        /// scroll position.
        /// </summary>
        public void SetCharacter(CharacterOverviewView overview, QuickTranslateContext context,
                                 Func<string> plainText)
        {
            if (overview == null || context == null) return;

            // The expanded state and scroll offset are read from the old context and overview
            // before they are replaced; after the swap they are gone.
            var wasExpanded = _context?.IsExpanded == true;
            var scrollTo = _overview?.VerticalOffset ?? 0;
            if (wasExpanded) context.Expand();
            _context = context;

            _overview = overview;
            _overviewText = plainText;
            overview.ShowHero = false;          // the translation header already names the character

            OverviewHost.Content = overview;
            ContextStrip.DataContext = context;
            ContextStrip.Visibility = Visibility.Visible;

            // Marks line up with segments by index. A segment past the end of the list gets the
            // default mark.
            _marks = context.MarksFor(_segments);

            RenderTranslation();
            ApplyMode();

            // Keep the place in the card rather than reopening at the top.
            if (wasExpanded && scrollTo > 0)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The scroll is applied only if the new overview still sits near the top, so a
                    // position it has already chosen is not overwritten.
                    if (overview.VerticalOffset < 1) overview.ScrollTo(scrollTo);
                }), DispatcherPriority.Loaded);
        }

        private void ApplyMode()
        {
            var expanded = _context?.IsExpanded == true;

            BodyScroll.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
            OverviewHost.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;

            // In the overview the banner is a footer — it follows the card, not the translation.
            Grid.SetRow(ContextStrip, expanded ? 1 : 3);
            ContextStrip.Margin = expanded ? new Thickness(12, 2, 12, 8) : new Thickness(12, 0, 12, 10);

            OpenCardButton.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
            BackButton.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---- "See more" / back: in-place transition ----

        private void OpenCardButton_Click(object sender, RoutedEventArgs e)
        {
            if (_context == null) return;
            PinFromInteraction();   // deliberate open — stop the clock
            _context.Expand();
            ApplyMode();

            // Open onto the section the context asks for.
            var to = _context.SectionToOpen;
            if (to != null && _overview != null)
                Dispatcher.BeginInvoke(new Action(() => _overview.ScrollToSection(to)),
                                       DispatcherPriority.Loaded);

            // Focus must follow the control the click came from — it is the only one still on screen.
            if (IsActive) BackButton.Focus();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            _context?.Collapse();
            ApplyMode();
            if (IsActive) OpenCardButton.Focus();
        }

        // ---- Escape within the popup ----

        /// <summary>
        /// Escape returns from the card to the translation when the context collapses;
        /// otherwise it closes the popup.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;

            // With no context, this is null, so Escape closes the popup.
            if (_context?.Escape() == PopupEscape.Collapse)
            {
                ApplyMode();
                OpenCardButton.Focus();
                return;
            }

            CloseNow();
        }

        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A click gives up WS_EX_NOACTIVATE only once: a non-zero _returnFocusTo marks that
            // the foreground window was already saved, so a second click cannot record the popup
            // itself as the window to return to. The close button is left out so closing needs no
            // activation and focus is not taken from the game.
            if (_hwnd == IntPtr.Zero || _returnFocusTo != IntPtr.Zero || IsWithin(e.OriginalSource, CloseButton)) return;

            try
            {
                _returnFocusTo = GetForegroundWindow();
                var exStyle = GetWindowLong(_hwnd, GWL_EXSTYLE);
                // Activate() only takes effect after the no-activate style is removed. Without
                // this the popup cannot get keyboard focus, so Escape and button focus never reach
                // it.
                SetWindowLong(_hwnd, GWL_EXSTYLE, exStyle & ~WS_EX_NOACTIVATE);
                Activate();
            }
            catch (Exception ex)
            {
                Log.Warn("QuickTranslatePopup activate: " + ex.Message);
            }
        }

        private static bool IsWithin(object? source, DependencyObject ancestor)
        {
            // The walk uses the visual tree only. A source that is not a DependencyObject, such as
            // a content element, counts as outside.
            for (var current = source as DependencyObject; current != null;
                 current = VisualTreeHelper.GetParent(current))
                if (ReferenceEquals(current, ancestor)) return true;
            return false;
        }

        /// <summary>Closes the popup at once, without the fade.</summary>
        public void CloseNow()
        {
            _closing = true;
            _timer.Stop();
            SafeClose();
        }

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            try
            {
                _hwnd = new WindowInteropHelper(this).Handle;

                // Never steal focus from the game.
                int exStyle = GetWindowLong(_hwnd, GWL_EXSTYLE);
                // WS_EX_TOOLWINDOW keeps the popup out of the Alt+Tab list, and WS_EX_NOACTIVATE
                // keeps clicks from making it the foreground window until the mouse-down handler
                // clears the style.
                SetWindowLong(_hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);

                // Keep the popup out of screen captures, as the main window does.
                MainWindow.TryExcludeFromCapture(_hwnd);

                // Start at the selection's corner; Place() refines the position once loaded.
                SetWindowPos(_hwnd, IntPtr.Zero, _selectionPx.Left, _selectionPx.Top, 0, 0,
                             SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
            }
            catch (Exception ex)
            {
                Log.Warn("QuickTranslatePopup init: " + ex.Message);
            }
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            Place();
            BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
                0, 1, TimeSpan.FromMilliseconds(120)));
            _clock.Start();
            _timer.Start();
        }

        /// <summary>
        /// Places the popup relative to the selection, inside the work area. The size is taken from
        /// the event's DIPs converted through the window's own transform when given, otherwise
        /// read back from Win32.
        /// </summary>
        private void Place(Size? newSize = null)
        {
            if (_hwnd == IntPtr.Zero || _closing) return;
            try
            {
                if (!GetWindowRect(_hwnd, out var rect)) return;
                var size = new Size(rect.Right - rect.Left, rect.Bottom - rect.Top);

                if (newSize is Size dips)
                {
                    var cs = PresentationSource.FromVisual(this)?.CompositionTarget;
                    if (cs != null)
                    {
                        // M11 and M22 are the device scale factors. For example, a 400×200 DIP
                        // window at 150% is 600×300 pixels. GetWindowRect can still report the old
                        // size during SizeChanged, so the event's size is converted here.
                        var m = cs.TransformToDevice;
                        size = new Size(Math.Round(dips.Width * m.M11), Math.Round(dips.Height * m.M22));
                    }
                }

                var placement = PopupPlacement.Compute(
                    new Rect(_selectionPx.X, _selectionPx.Y, _selectionPx.Width, _selectionPx.Height),
                    size,
                    new Rect(_workAreaPx.X, _workAreaPx.Y, _workAreaPx.Width, _workAreaPx.Height),
                    gap: 8);

                // HWND_TOPMOST is passed again on each placement, so the popup stays above a game
                // that has put itself topmost since the popup opened.
                SetWindowPos(_hwnd, HWND_TOPMOST,
                    (int)Math.Round(placement.X), (int)Math.Round(placement.Y), 0, 0,
                    SWP_NOSIZE | SWP_NOACTIVATE);
            }
            catch (Exception ex)
            {
                Log.Warn("QuickTranslatePopup placement: " + ex.Message);
            }
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // The clock is restarted each tick, so the dismissal gets only the time since the
                // last tick. This way a timer that runs late cannot lose time or count it twice.
                var elapsed = _clock.Elapsed;
                _clock.Restart();

                if (_dismissal.Tick(elapsed))
                {
                    BeginFadeClose();
                    return;
                }

                if (CountdownTrack.Visibility == Visibility.Visible)
                    CountdownBar.Width = Math.Max(0, CountdownTrack.ActualWidth * _dismissal.RemainingFraction);
            }
            catch (Exception ex)
            {
                Log.Warn("QuickTranslatePopup tick: " + ex.Message);
                // If a tick fails, the popup closes at once so it cannot stay on screen with a
                // countdown that has stopped.
                CloseNow();
            }
        }

        private void BeginFadeClose()
        {
            // This is reached both from the countdown and through _closing. The flag makes the
            // fade start only once and stops Place from moving a window that is closing.
            if (_closing) return;
            _closing = true;
            _timer.Stop();

            var fade = new System.Windows.Media.Animation.DoubleAnimation(Opacity, 0,
                TimeSpan.FromMilliseconds(250));
            fade.Completed += (_, _) => SafeClose();
            BeginAnimation(OpacityProperty, fade);
        }

        private void SafeClose()
        {
            // Close can be called again while the window is already closing, for example when a
            // fade ends after CloseNow. In that case the exception is ignored.
            try { Close(); } catch (InvalidOperationException) { /* already closing */ }
        }

        private void PinFromInteraction()
        {
            _dismissal.Pin();
            PinButton.IsChecked = true;
            CountdownTrack.Visibility = Visibility.Collapsed;
        }

        // ---- Result rendering ----

        private void RenderTranslation()
        {
            TranslationPanel.Children.Clear();
            var showOriginal = OriginalToggle.IsChecked == true;

            if (_segments.Count == 0)
            {
                TranslationPanel.Children.Add(Notice(L("QuickTranslate_NoText", "No text found in the selected area.")));
                return;
            }

            // If no line matched, the notice comes first and every line is then shown muted as
            // source text.
            if (!_segments.Any(s => s.IsMatched))
                TranslationPanel.Children.Add(Notice(L("QuickTranslate_NoMatch",
                    "No translation found. Showing the original text.")));

            for (var i = 0; i < _segments.Count; i++)
            {
                var seg = _segments[i];
                if (!seg.IsMatched)
                {
                    TranslationPanel.Children.Add(Paragraph(seg.Source, "Char_FgMuted", italic: true));
                    continue;
                }

                // A line taken from a card is emphasised; so is a short single-line translation
                // that is not the last line.
                var mark = i < _marks.Count ? _marks[i] : default;
                // A short line is at most 60 characters with no newline. The last line is never
                // emphasised for its length alone.
                var emphasised = mark.FromCard || (i < _segments.Count - 1
                                                   && seg.Translation.Length <= 60
                                                   && seg.Translation.IndexOf('\n') < 0);

                var line = Paragraph(seg.Translation, emphasised ? "Char_Accent" : "Char_Fg", italic: false);
                if (emphasised) line.FontWeight = FontWeights.SemiBold;
                // Because the mark comes from the context, this branch applies only once
                // SetCharacter has run.
                TranslationPanel.Children.Add(mark.FromCard ? FromCardLine(line, mark.Badge) : line);

                if (showOriginal)
                {
                    var source = Paragraph(seg.Source, "Char_FgMuted", italic: false);
                    // The source text is 3 points smaller than the body, but never below 11.
                    source.FontSize = Math.Max(11, _settings.FontSize - 3);
                    // The negative top margin takes back the 8 below the translation, so the
                    // source sits close under its own line.
                    source.Margin = new Thickness(0, -4, 0, 10);
                    TranslationPanel.Children.Add(source);
                }
            }
        }

        private TextBlock Paragraph(string text, string brushKey, bool italic)
        {
            var block = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = _settings.FontSize,
                LineHeight = _settings.FontSize * 1.4,
            };
            block.FontStyle = italic ? FontStyles.Italic : FontStyles.Normal;
            block.Margin = new Thickness(0, 0, 0, 8);
            block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            return block;
        }

        /// <summary>
        /// A translation that came off a card: the title followed by an optional badge chip and a
        /// "from card" chip whose text comes from the <c>QuickTranslate_FromCard</c> resource.
        /// </summary>
        /// <remarks>
        /// A wrapping row rather than a <c>Grid</c>: a fixed second column lets a long translation
        /// wrap one word per line beside a badge that has nothing to wrap at.
        /// </remarks>
        private UIElement FromCardLine(TextBlock title, string badge)
        {
            title.Margin = new Thickness(0, 0, 8, 0);

            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(title);
            if (badge.Length > 0) row.Children.Add(TagChip(badge, null, "Char_Fg", semiBold: true));
            row.Children.Add(TagChip(null, "QuickTranslate_FromCard", "Char_FgSubtle", semiBold: false));
            return row;
        }

        /// <summary>
        /// One tag chip. <paramref name="textKey"/> binds the text to a resource so it follows a
        /// culture change. Without a key, <paramref name="text"/> is fixed.
        /// </summary>
        private static Border TagChip(string? text, string? textKey, string brushKey, bool semiBold)
        {
            var chip = new Border { Margin = new Thickness(0, 2, 6, 2) };
            chip.SetResourceReference(FrameworkElement.StyleProperty, "KTag");

            var label = new TextBlock
            {
                FontWeight = semiBold ? FontWeights.SemiBold : FontWeights.Normal,
            };
            label.SetResourceReference(FrameworkElement.StyleProperty, "KTagText");
            label.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            if (textKey != null) label.SetResourceReference(TextBlock.TextProperty, textKey);
            else label.Text = text;

            chip.Child = label;
            return chip;
        }

        private TextBlock Notice(string text)
        {
            var block = Paragraph(text, "Char_Accent", italic: false);
            // The notice text is 2 points smaller than the body, but never below 11.
            block.FontSize = Math.Max(11, _settings.FontSize - 2);
            return block;
        }

        private int VisibleCharCount()
        {
            return _segments.Sum(s => s.IsMatched ? s.Translation.Length : s.Source.Length);
        }

        private string TranslationPlainText()
        {
            var sb = new StringBuilder();
            foreach (var seg in _segments)
                sb.AppendLine(seg.IsMatched ? seg.Translation : seg.Source);
            // AppendLine leaves a line break after the last line, and TrimEnd removes it and any
            // trailing blank lines.
            return sb.ToString().TrimEnd();
        }

        // ---- Handlers ----

        private void HeaderBar_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            try
            {
                // Pinning happens before DragMove because DragMove blocks until the button is
                // released.
                PinFromInteraction();   // dragging means the viewer wants to keep it
                _userMoved = true;      // auto-repositioning stops for this popup
                DragMove();
            }
            catch (InvalidOperationException) { /* released between the event and the call */ }
        }

        private void OriginalToggle_Click(object sender, RoutedEventArgs e)
        {
            PinFromInteraction();
            RenderTranslation();
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            PinFromInteraction();

            // Copy what is on screen: the card's text when expanded, the translation otherwise.
            var text = _context?.IsExpanded == true ? _overviewText?.Invoke() : TranslationPlainText();
            if (string.IsNullOrEmpty(text)) return;

            try
            {
                Clipboard.SetText(text);
                FlashCopied();
            }
            catch (Exception ex)
            {
                Log.Warn("QuickTranslatePopup copy: " + ex.Message);
            }
        }

        private void FlashCopied()
        {
            // "Copied" glyph for a moment so the action is confirmed without a dialog.
            CopyButton.Content = "\uE73E";
            // A separate timer is used here, so the glyph resets even after the popup's own
            // countdown has stopped.
            var reset = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            reset.Tick += (_, _) => { reset.Stop(); CopyButton.Content = "\uE8C8"; };
            reset.Start();
        }

        private void PinButton_Click(object sender, RoutedEventArgs e) => PinFromInteraction();

        private void CloseButton_Click(object sender, RoutedEventArgs e) => CloseNow();

        private void TranslationPanel_MouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
        {
            // One click on the text closes the popup.
            CloseNow();
        }

        // ---- Helpers ----

        private static double SafeScale(Screen screen)
        {
            // A zero, negative or failing scale falls back to 1.0 so the size calculations never
            // divide by zero.
            try { var s = MainWindow.GetScaleForScreen(screen); return s > 0 ? s : 1.0; }
            catch { return 1.0; }
        }

        /// <summary>
        /// A resource that is missing or is not a string falls back to the English text.
        /// </summary>
        private static string L(string key, string fallback) =>
            Application.Current?.TryFindResource(key) as string ?? fallback;

        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
