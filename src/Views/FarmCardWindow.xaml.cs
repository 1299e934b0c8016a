/*
 * Hosts a card in a topmost window that opens at the top right of a given work area without taking
 * focus, and closes itself after a reading-time countdown. The constructor shows the view model
 * and wires the events. SourceInitialized takes the window handle, sets the Win32 styles and parks
 * the window. Loaded places it, plays the entrance and starts the clock and the 100 ms timer, and
 * each SizeChanged places it again. Each tick feeds elapsed time into the dismissal, which hover
 * pauses and interaction pins. Closing goes through a fade or an immediate close, and both set the
 * shared _closing flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GI_Subtitles.Common;
using GI_Subtitles.Services.QuickTranslate;
using GI_Subtitles.Services.Today;
using WpfRect = System.Windows.Rect;

namespace GI_Subtitles.Views
{
    public partial class FarmCardWindow : Window
    {
        /// <summary>
        /// Win32 values for GetWindowLong, SetWindowLong and SetWindowPos; HWND_TOPMOST (-1) puts
        /// the window above all non-topmost windows.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;
        private static readonly IntPtr HWND_TOPMOST = new(-1);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// In physical pixels, not WPF units; both the initial park and every placement use it
        /// unchanged.
        /// </summary>
        private readonly System.Drawing.Rectangle _workAreaPx;
        /// <summary>
        /// Rectangles the placement must keep clear of, in physical pixels; a null list becomes an
        /// empty one.
        /// </summary>
        private readonly IReadOnlyList<WpfRect> _avoidPx;
        private readonly QuickTranslateDismissal _dismissal;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Measures the real time between ticks, because DispatcherTimer ticks at Background
        /// priority can arrive late.
        /// </summary>
        private readonly Stopwatch _clock = new();
        private IntPtr _hwnd;
        /// <summary>
        /// Set by both close paths; it stops Place and blocks a second fade.
        /// </summary>
        private bool _closing;

        public FarmCardView View => Card;

        public FarmCardWindow(FarmCardViewModel vm, System.Drawing.Rectangle workAreaPx, IReadOnlyList<WpfRect> avoidPx, bool dark)
            : this(new TodayCardViewModel(vm), workAreaPx, avoidPx, dark) { }

        /// <summary>Work-area rect in physical px (top-right anchor); reading time sets the dismissal.</summary>
        public FarmCardWindow(TodayCardViewModel vm, System.Drawing.Rectangle workAreaPx, IReadOnlyList<WpfRect> avoidPx, bool dark)
        {
            InitializeComponent();
            _workAreaPx = workAreaPx;
            _avoidPx = avoidPx ?? Array.Empty<WpfRect>();
            // Cap the height to the work area so a tall card stays on a small screen.
            double screenScale = MainWindow.GetScaleForScreen(System.Windows.Forms.Screen.FromRectangle(workAreaPx));
            // The negated test also catches NaN, as well as zero and negative scales.
            if (!(screenScale > 0)) screenScale = 1;
            // The cap is in WPF units: a 1080-pixel work area at scale 1.5 gives 1080 / 1.5 − 48 =
            // 672, and the cap never drops below 320.
            MaxHeight = Math.Max(320, workAreaPx.Height / screenScale - 48);
            // The card pins the accent of the game that generated it (Genshin by default).
            Card.ApplyAccent(string.IsNullOrEmpty(vm.Model.GameId) ? "Genshin" : vm.Model.GameId);
            Card.UsePalette(dark);
            Card.Show(vm);
            QuickTranslateSettings settings = QuickTranslateSettings.FromValues("Auto", QuickTranslateSettings.DefaultSeconds, QuickTranslateSettings.DefaultFontSize);
            // Reading time comes from the model's character count with default quick-translate
            // settings, not the user's.
            _dismissal = new QuickTranslateDismissal(ReadingTime.Compute(vm.Model.ReadingChars, settings));
            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
            _timer.Tick += Timer_Tick;
            SourceInitialized += OnSourceInitialized;
            Loaded += OnLoaded;
            // Re-run the placement once the card knows its rendered size.
            SizeChanged += (_, e) => Place(e.NewSize);
            // Hovering pauses the countdown, and leaving the window resumes it.
            MouseEnter += (_, _) => _dismissal.Pause();
            MouseLeave += (_, _) => _dismissal.Resume();
            Card.Interacted += (_, _) => Pin();
            Card.CloseRequested += (_, _) => BeginFadeClose();
            Closed += (_, _) => _timer.Stop();
        }

        /// <summary>Pin: the countdown ring retires.</summary>
        public void Pin()
        {
            _dismissal.Pin();
            // Passing null hides the ring, and Timer_Tick stops updating it once the card is
            // pinned.
            Card.SetCountdown(null);
        }

        /// <summary>The window's physical bounds.</summary>
        public System.Drawing.Rectangle PhysicalBounds
        {
            get
            {
                // Before SourceInitialized, or when GetWindowRect fails, callers get
                // Rectangle.Empty.
                if (_hwnd == IntPtr.Zero || !GetWindowRect(_hwnd, out RECT r)) return System.Drawing.Rectangle.Empty;
                return System.Drawing.Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
            }
        }

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            try
            {
                _hwnd = new WindowInteropHelper(this).Handle;
                // The card opens without focus and never enters the task switcher.
                int exStyle = GetWindowLong(_hwnd, GWL_EXSTYLE);
                SetWindowLong(_hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
                // Keep the card out of screen captures.
                MainWindow.TryExcludeFromCapture(_hwnd);
                // Parks the window's left edge one pixel inside the work area's right edge,
                // keeping the Z-order and focus, until Place runs on Loaded.
                SetWindowPos(_hwnd, IntPtr.Zero, _workAreaPx.Right - 1, _workAreaPx.Top, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
            }
            catch (Exception ex) { Logger.Log.Warn("Farm card init: " + ex.Message); }
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            Place();
            bool animate = SystemParameters.ClientAreaAnimation;
            CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
            // Opacity always animates from 0. Without client-area animation it takes 1 ms and
            // there is no slide.
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(animate ? 200 : 1)));
            if (animate)
            {
                // Slide in from the right with an ease-out.
                TranslateTransform t = new(28, 0);
                Card.RenderTransform = t;
                t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(28, 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
                Card.PlayEntrance();
            }
            // The clock and timer start only after Loaded, so the countdown excludes the time
            // before the window appeared.
            _clock.Start();
            _timer.Start();
        }

        private void Place(System.Windows.Size? newSize = null)
        {
            // Does nothing before the handle exists or once closing has begun.
            if (_hwnd == IntPtr.Zero || _closing) return;
            try
            {
                if (!GetWindowRect(_hwnd, out RECT r)) return;
                // The window's current physical size is used when no rendered size is known.
                System.Windows.Size size = new(r.Right - r.Left, r.Bottom - r.Top);
                // Place on the rendered size in device pixels when it is known.
                if (newSize.HasValue && PresentationSource.FromVisual(this)?.CompositionTarget is { } t)
                    size = new System.Windows.Size(Math.Round(newSize.Value.Width * t.TransformToDevice.M11), Math.Round(newSize.Value.Height * t.TransformToDevice.M22));
                System.Windows.Point p = FarmCardPlacement.Compute(new WpfRect(_workAreaPx.X, _workAreaPx.Y, _workAreaPx.Width, _workAreaPx.Height), size, _avoidPx);
                // Asserts topmost again on every placement, unlike the initial park, which keeps
                // the Z-order.
                SetWindowPos(_hwnd, HWND_TOPMOST, (int)Math.Round(p.X), (int)Math.Round(p.Y), 0, 0, SWP_NOSIZE | SWP_NOACTIVATE);
            }
            catch (Exception ex) { Logger.Log.Warn("Farm card placement: " + ex.Message); }
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            try
            {
                TimeSpan elapsed = _clock.Elapsed;
                // Restart makes each tick feed only the time since the previous tick.
                _clock.Restart();
                // A true result means the countdown ran out.
                if (_dismissal.Tick(elapsed)) { BeginFadeClose(); return; }
                if (!_dismissal.IsPinned) Card.SetCountdown(_dismissal.RemainingFraction);
            }
            catch (Exception ex) { Logger.Log.Warn("Farm card tick: " + ex.Message); CloseNow(); }
        }

        /// <summary>Fades the card out, then closes it.</summary>
        public void BeginFadeClose()
        {
            if (_closing) return;
            _closing = true;
            _timer.Stop();
            // Without client-area animation the fade is cut to a single millisecond.
            DoubleAnimation fade = new(Opacity, 0, TimeSpan.FromMilliseconds(System.Windows.SystemParameters.ClientAreaAnimation ? 220 : 1));
            fade.Completed += (_, _) => SafeClose();
            BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>Immediate close.</summary>
        public void CloseNow()
        {
            // Unlike BeginFadeClose, it does not check _closing, so it can cut a running fade
            // short.
            _closing = true;
            _timer.Stop();
            SafeClose();
        }

        /// <summary>Idempotent: a fade's Completed and CloseNow can both close.</summary>
        private void SafeClose()
        {
            // WPF's Close throws InvalidOperationException when the window is already closing or
            // closed, and catching it lets both close paths call this.
            try { Close(); } catch (InvalidOperationException) { /* already closed */ }
        }
    }
}
