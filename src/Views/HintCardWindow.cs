/*
 * Builds and shows a small hint card overlay. HintCardViewModel uses a caller-supplied text
 * lookup, which takes a key and a fallback, to turn catalog entries and key bindings into one of
 * two shapes: a sheet of key rows with a header and footer, or a single message line.
 * HintCardWindow renders a model through SetContent and reports its natural size through
 * MeasureContent. Present shows it, MoveTo moves it and Dismiss removes it, with optional fades.
 * HintWindowHost holds the Win32 calls that both windows here use for styles, topmost placement,
 * physical bounds and the capture-exclusion request. Each window records when exclusion was
 * granted so that CanBeInFrame can report whether it may still appear in a captured frame.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

using GI_Subtitles.Common;
using GI_Subtitles.Services.Capture;
using GI_Subtitles.Services.Hints;
using GI_Subtitles.Services.Rendering;

namespace GI_Subtitles.Views
{
    public sealed class HintCardViewModel
    {
        public bool IsSheet { get; }
        public string Header { get; }
        public IReadOnlyList<HintKeyRow> Rows { get; }
        public HintLine Footer { get; }
        public HintLine Message { get; }
        public bool HasClock { get; }

        private HintCardViewModel(bool isSheet, string header, IReadOnlyList<HintKeyRow> rows, HintLine footer, HintLine message, bool hasClock)
        {
            IsSheet = isSheet;
            Header = header;
            Rows = rows;
            Footer = footer;
            Message = message;
            HasClock = hasClock;
        }

        /// <summary>
        /// Rows come from HintCatalog.RowsFor(bindings), and each row pairs the bound key text with
        /// its resolved label. Message is left default because a sheet collapses the message line.
        /// The SheetRows count only presizes the list.
        /// </summary>
        public static HintCardViewModel Sheet(HintBindings bindings, Func<string, string, string> text, bool clock)
        {
            ArgumentNullException.ThrowIfNull(text);
            var rows = new List<HintKeyRow>(HintCatalog.SheetRows.Count);
            foreach (var entry in HintCatalog.RowsFor(bindings))
            {
                rows.Add(new HintKeyRow(bindings.Of(entry.KeyId), text(entry.TextKey, entry.Fallback)));
            }

            var footer = HintCatalog.SheetFooter;
            var keys = bindings.Of(footer.KeyId);
            // When the footer's key has no binding, a separate no-key text is used and Keys stays
            // null, so Fill draws no keycap for the footer.
            var footerLine = keys is null
                ? new HintLine(text(HintCatalog.SheetFooterNoKey.Key, HintCatalog.SheetFooterNoKey.Fallback), null, "")
                : HintLine.Of(text(footer.TextKey, footer.Fallback), keys);
            return new HintCardViewModel(true, text(HintCatalog.SheetHeader.Key, HintCatalog.SheetHeader.Fallback), rows, footerLine, default, clock);
        }

        /// <summary>
        /// Builds a single message line with no header, no rows and no footer. The countdown clock
        /// is enabled for every entry kind except Echo.
        /// </summary>
        public static HintCardViewModel Line(HintEntry entry, HintBindings bindings, Func<string, string, string> text)
        {
            ArgumentNullException.ThrowIfNull(entry);
            ArgumentNullException.ThrowIfNull(text);
            var body = text(entry.TextKey, entry.Fallback);
            if (entry.LeadKey is not null)
            {
                // The null-forgiving operator relies on every entry that has a LeadKey also having
                // a LeadFallback. The lead text and the body are joined by HintCatalog.Compose.
                body = HintCatalog.Compose(text(entry.LeadKey, entry.LeadFallback!), body);
            }

            // A KeyId of 0 means the line has no key, so no keycap is drawn.
            var line = HintLine.Of(body, entry.KeyId == 0 ? null : bindings.Of(entry.KeyId));
            return new HintCardViewModel(false, null, Array.Empty<HintKeyRow>(), default, line, entry.Kind != HintEntryKind.Echo);
        }
    }

    // The two windows both need the same three things: click-through that can change at runtime, no
    // taskbar button or focus steal, and a hide answer that does not silently turn into "visible in our
    // own screenshots".
    internal static class HintWindowHost
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private static readonly nint HWND_TOPMOST = new(-1);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(nint hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int w, int h, uint flags);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(nint hWnd, out RECT rect);

        /// <summary>
        /// The current extended style is read and OR-ed with NOACTIVATE and TOOLWINDOW, which keep
        /// the window from taking focus and from getting a taskbar button. TRANSPARENT is added
        /// only when clickThrough is true. A zero handle, as before SourceInitialized has set it,
        /// does nothing.
        /// </summary>
        public static void ApplyStyles(nint hwnd, bool clickThrough)
        {
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            var style = GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
            SetWindowLong(hwnd, GWL_EXSTYLE, clickThrough ? style | WS_EX_TRANSPARENT : style);
        }

        // Called once, where a window is created.
        public static WindowsHideAnswer AskToStayOutOfCapture(nint hwnd)
        {
            // Hidden only when TryExcludeFromCapture reports success; Refused otherwise.
            return !MainWindow.TryExcludeFromCapture(hwnd) ? WindowsHideAnswer.Refused : WindowsHideAnswer.Hidden;
        }

        /// <summary>
        /// SWP_NOSIZE makes the zero width and height be ignored, and SWP_NOACTIVATE avoids focus.
        /// Passing HWND_TOPMOST reasserts topmost order on every move. The coordinates are physical
        /// screen pixels, not WPF units.
        /// </summary>
        public static void MoveTo(nint hwnd, int x, int y)
        {
            if (hwnd != IntPtr.Zero)
            {
                const uint SWP_NOSIZE = 0x0001, SWP_NOACTIVATE = 0x0010;
                SetWindowPos(hwnd, HWND_TOPMOST, x, y, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE);
            }
        }

        /// <summary>
        /// Returns Rectangle.Empty when there is no handle yet or GetWindowRect fails, so callers
        /// must be ready for an empty rectangle.
        /// </summary>
        public static System.Drawing.Rectangle Bounds(nint hwnd)
        {
            if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out var rect))
            {
                return System.Drawing.Rectangle.Empty;
            }

            return System.Drawing.Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }

        // See CaptureVisibility. Exclusion is a promise the window makes about itself; right after it was
        // made, the window may still show up in a frame.
        public static bool CanBeInFrame(WindowsHideAnswer answer, long hiddenSinceMs, bool backendHonoursHiding)
        {
            // When CaptureVisibility.MasksOverlay returns true, that answer wins outright. The
            // timing check below applies only when it returns false.
            if (CaptureVisibility.MasksOverlay(false, answer, backendHonoursHiding))
            {
                return true;
            }

            // This is a 500 ms grace period. For example, if exclusion was granted at tick 10,000,
            // the window still counts as possibly in frame until tick 10,499.
            return Environment.TickCount64 < hiddenSinceMs + 500;
        }
    }

    public partial class HintCardWindow : Window
    {
        /// <summary>
        /// Both fade times pass through SubtitleCard.Fade before use.
        /// </summary>
        public const int FadeInMs = 120;
        public const int FadeOutMs = 160;
        /// <summary>
        /// A card that is not shown can never be in a frame, whatever the hide answer is.
        /// </summary>
        public bool CanBeInFrame(bool backendHonoursHiding)
        {
            return _shown && HintWindowHost.CanBeInFrame(HideAnswer, _hiddenSinceMs, backendHonoursHiding);
        }

        private nint _hwnd;
        private long _hiddenSinceMs;
        /// <summary>
        /// True while the card sits at RestOpacity. SetResting uses it to skip repeated requests.
        /// </summary>
        private bool _resting;
        /// <summary>
        /// True only while a fade-out animation runs. Present clears it so that the pending
        /// Completed handler returns without hiding a card that has been presented again.
        /// </summary>
        private bool _leaving;
        /// <summary>
        /// Volatile so that reads of IsUp or CanBeInFrame from another thread see the latest value.
        /// </summary>
        private volatile bool _shown;

        public HintCardWindow()
        {
            InitializeComponent();
            SourceInitialized += OnSourceInitialized;
        }

        public WindowsHideAnswer HideAnswer { get; private set; }
        public System.Drawing.Rectangle PhysicalBounds => HintWindowHost.Bounds(_hwnd);
        public bool IsUp => _shown;

        /// <summary>
        /// If anything here throws, the exception is only logged, leaving _hwnd at zero and
        /// HideAnswer at its default. _hiddenSinceMs is stamped only on success, which starts the
        /// grace period.
        /// </summary>
        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            try
            {
                _hwnd = new WindowInteropHelper(this).Handle;
                HintWindowHost.ApplyStyles(_hwnd, clickThrough: true);
                HideAnswer = HintWindowHost.AskToStayOutOfCapture(_hwnd);
                if (HideAnswer == WindowsHideAnswer.Hidden)
                {
                    _hiddenSinceMs = Environment.TickCount64;
                }

                Logger.Log.Info($"Hint card: Windows {(HideAnswer == WindowsHideAnswer.Hidden ? "keeps it out of screen capture" : "refused to hide it from screen capture; Kaption masks it in its own reads")}.");
            }
            catch (Exception ex)
            {
                Logger.Log.Warn($"Hint card init: {ex.Message}");
            }
        }

        // ---------------------------------------------------------------- content

        public void SetContent(HintCardViewModel model, Color accent, bool compact = false)
        {
            ArgumentNullException.ThrowIfNull(model);
            var brush = new SolidColorBrush(accent);
            brush.Freeze();
            Resources["Char_Accent"] = brush;

            HeaderText.Text = model.Header;
            RowList.ItemsSource = model.Rows;
            // A sheet shows its rows and hides the message line; a single line does the reverse,
            // as set two lines further down.
            RowList.Visibility = model.IsSheet ? Visibility.Visible : Visibility.Collapsed;
            Fill(FooterText, model.Footer, 10.5);
            Fill(MessageText, model.Message, 12);
            MessageText.Visibility = model.IsSheet ? Visibility.Collapsed : Visibility.Visible;

            // A fresh track before every measurement.
            ClockTrack.Visibility = model.HasClock ? Visibility.Visible : Visibility.Collapsed;
            // A NaN width with Stretch returns the bar to the full track width. This undoes the
            // fixed width SetClock set, so a previous countdown does not affect the next
            // measurement.
            ClockBar.Width = double.NaN;
            ClockBar.HorizontalAlignment = HorizontalAlignment.Stretch;

            // Compact mode applies only to sheets; a single line ignores the flag.
            SetCompact(model.IsSheet && compact, model);
        }

        private void SetCompact(bool compact, HintCardViewModel model)
        {
            // Compact mode drops the header and the footer. The footer is also hidden when it is
            // empty, even on a full sheet.
            HeaderRow.Visibility = model.IsSheet && !compact ? Visibility.Visible : Visibility.Collapsed;
            FooterText.Visibility = model.IsSheet && !compact && !model.Footer.IsEmpty
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // -------------------------------------------------------------- placement

        public System.Windows.Size MeasureContent(HintCardViewModel model, bool compact)
        {
            // Reapplies the same visibility choices as SetContent so that the measured size
            // matches what Present will show. Measuring with infinite space gives the natural size
            // in device-independent units.
            ClockTrack.Visibility = model.HasClock ? Visibility.Visible : Visibility.Collapsed;
            SetCompact(model.IsSheet && compact, model);

            RootBorder.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            RootBorder.UpdateLayout();
            return RootBorder.DesiredSize;
        }

        /// <summary>
        /// Writes the before-text, then a keycap, then the after-text, skipping empty parts.
        /// keySize sets the keycap font: 10.5 for the footer and 12 for the message.
        /// </summary>
        private void Fill(TextBlock target, HintLine line, double keySize)
        {
            target.Inlines.Clear();
            if (!string.IsNullOrEmpty(line.Before))
            {
                target.Inlines.Add(new Run(line.Before));
            }

            if (line.Keys is not null)
            {
                target.Inlines.Add(new InlineUIContainer(new Border
                {
                    Style = (Style)FindResource("HintKeycap"),
                    Margin = new Thickness(1, 0, 1, 0),
                    Child = new TextBlock
                    {
                        Style = (Style)FindResource("HintKeycapText"),
                        Text = line.Keys,
                        FontSize = keySize,
                    },
                })
                {
                    // Centres the keycap on the text line instead of sitting it on the baseline.
                    BaselineAlignment = BaselineAlignment.Center,
                });
            }

            if (!string.IsNullOrEmpty(line.After))
            {
                target.Inlines.Add(new Run(line.After));
            }
        }

        // ------------------------------------------------------------ lifecycle

        public void Present(System.Drawing.Point topLeft, bool fade)
        {
            // Clearing _leaving first makes a fade-out still in progress end without hiding the
            // card.
            _leaving = false;
            _resting = false;
            if (_hwnd == IntPtr.Zero)
            {
                // EnsureHandle raises SourceInitialized, and that handler is what fills _hwnd.
                new WindowInteropHelper(this).EnsureHandle();
            }

            HintWindowHost.ApplyStyles(_hwnd, clickThrough: true);
            UpdateLayout();
            // The window is moved before Show so it appears in place. It is moved again after Show
            // in case showing applied the window's own position.
            HintWindowHost.MoveTo(_hwnd, topLeft.X, topLeft.Y);

            // Visibility is captured before Show so that a fade-in happens only when the card
            // newly appears. A card that is already up snaps to full opacity, which also cancels a
            // running fade or rest animation.
            var wasUp = IsVisible;
            _shown = true;
            if (!wasUp)
            {
                Show();
            }
            HintWindowHost.MoveTo(_hwnd, topLeft.X, topLeft.Y);

            if (fade && !wasUp)
            {
                RootBorder.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, SubtitleCard.Fade(FadeInMs)));
            }
            else
            {
                // Removing the animation clears its held value, so the local Opacity of 1 takes
                // effect.
                RootBorder.BeginAnimation(OpacityProperty, null);
                RootBorder.Opacity = 1;
            }
        }

        public void MoveTo(System.Drawing.Point topLeft)
        {
            HintWindowHost.MoveTo(_hwnd, topLeft.X, topLeft.Y);
        }

        public void Dismiss(bool fade)
        {
            // Ignored when the card is already hidden or already fading out.
            if (!IsVisible || _leaving)
            {
                return;
            }

            // When Fade yields zero, the card is hidden at once with no animation and no Completed
            // handler.
            var fadeTime = fade ? SubtitleCard.Fade(FadeOutMs) : TimeSpan.Zero;
            if (fadeTime == TimeSpan.Zero)
            {
                RootBorder.BeginAnimation(OpacityProperty, null);
                Hide();
                _shown = false;
                return;
            }

            _leaving = true;
            // The fade starts from the current opacity, so a resting card at 0.45 fades from there
            // and not from 1.
            var animation = new DoubleAnimation(RootBorder.Opacity, 0, fadeTime);
            animation.Completed += (_, _) =>
            {
                // If Present ran during the fade, _leaving is now false and the card stays up.
                if (!_leaving)
                {
                    return;
                }

                _leaving = false;
                Hide();
                _shown = false;
                // The animation is cleared after hiding so the next Present starts from local
                // opacity.
                RootBorder.BeginAnimation(OpacityProperty, null);
            };
            RootBorder.BeginAnimation(OpacityProperty, animation);
        }

        /// <summary>
        /// Ignored when the clock track is hidden. The fraction is clamped to the range 0–1 and the
        /// bar is left-aligned, so it shrinks from the right. For example, a 200-wide track with a
        /// fraction of 0.25 gives a 50-wide bar.
        /// </summary>
        public void SetClock(double fraction)
        {
            if (ClockTrack.Visibility != Visibility.Visible)
            {
                return;
            }

            ClockBar.HorizontalAlignment = HorizontalAlignment.Left;
            ClockBar.Width = Math.Max(0, ClockTrack.ActualWidth * Math.Clamp(fraction, 0, 1));
        }

        public const double RestOpacity = 0.45;
        public const int RestInMs = 300;
        public const int RestOutMs = 100;

        /// <summary>
        /// Ignores repeat requests and any request during a fade-out. The animation sets only a
        /// target, so it starts from the current opacity. Resting goes to 0.45 over RestInMs;
        /// waking returns to 1 over RestOutMs, both passed through SubtitleCard.Fade.
        /// </summary>
        public void SetResting(bool resting)
        {
            if (resting == _resting || _leaving)
            {
                return;
            }
            _resting = resting;
            RootBorder.BeginAnimation(OpacityProperty, new DoubleAnimation(resting ? RestOpacity : 1, SubtitleCard.Fade(resting ? RestInMs : RestOutMs)));
        }
    }
}
