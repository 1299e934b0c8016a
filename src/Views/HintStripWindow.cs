/*
 * A strip of buttons that stays clickable, since its styles leave out click-through, yet never
 * takes activation. It also asks to be kept out of screen capture and records the time exactly as
 * the hint card does. Each button only raises an event for the owner to handle. SetMode chooses
 * which buttons appear, and MeasureContent, Present and Dismiss follow the same sequence as the
 * card, without fades.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using GI_Subtitles.Common;
using GI_Subtitles.Services.Capture;
using GI_Subtitles.Services.Hints;

namespace GI_Subtitles.Views
{
    public partial class HintStripWindow : Window
    {
        /// <summary>
        /// Uses the same rule as the card: the strip must be shown, and either MasksOverlay says so
        /// or it is still within 500 ms of being excluded from capture.
        /// </summary>
        public bool CanBeInFrame(bool backendHonoursHiding)
        {
            return _shown && HintWindowHost.CanBeInFrame(HideAnswer, _hiddenSinceMs, backendHonoursHiding);
        }

        // Answering WM_MOUSEACTIVATE with MA_NOACTIVATE lets the strip's buttons be pressed without the
        // game window losing focus.
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int MA_NOACTIVATE = 3;

        private nint _hwnd;
        private long _hiddenSinceMs;
        /// <summary>
        /// Volatile so that CanBeInFrame reads from another thread see the latest value.
        /// </summary>
        private volatile bool _shown;

        /// <summary>
        /// Each event is raised only by its button's click handler, and does nothing when no
        /// handler is subscribed.
        /// </summary>
        public event Action? PinClicked;
        public event Action? MoveClicked;
        public event Action? CloseClicked;
        public event Action? NeverClicked;

        public HintStripWindow()
        {
            InitializeComponent();
            SourceInitialized += OnSourceInitialized;
            // Resource references make these labels update whenever the resources under those keys
            // are replaced.
            NeverButton.SetResourceReference(ContentProperty, HintCatalog.StripNever.Key);
            MoveButton.SetResourceReference(ToolTipProperty, HintCatalog.StripMove.Key);
            CloseButton.SetResourceReference(ToolTipProperty, HintCatalog.StripHide.Key);
        }

        public WindowsHideAnswer HideAnswer { get; private set; }
        public System.Drawing.Rectangle PhysicalBounds => HintWindowHost.Bounds(_hwnd);

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            try
            {
                _hwnd = new WindowInteropHelper(this).Handle;
                // No click-through here, so the buttons receive mouse input.
                HintWindowHost.ApplyStyles(_hwnd, clickThrough: false);
                HideAnswer = HintWindowHost.AskToStayOutOfCapture(_hwnd);
                if (HideAnswer == WindowsHideAnswer.Hidden)
                {
                    _hiddenSinceMs = Environment.TickCount64;
                }

                // If no HwndSource is found for the handle, no hook is added and clicks may
                // activate the strip.
                HwndSource.FromHwnd(_hwnd)?.AddHook(NeverActivate);
            }
            catch (Exception ex)
            {
                Logger.Log.Warn($"Hint strip init: {ex.Message}");
            }
        }

        /// <summary>
        /// Messages other than WM_MOUSEACTIVATE return zero with handled left false, so default
        /// processing continues.
        /// </summary>
        private static nint NeverActivate(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg != WM_MOUSEACTIVATE)
            {
                return IntPtr.Zero;
            }

            handled = true;
            return MA_NOACTIVATE;
        }

        public void SetMode(HintStripMode mode, bool pinned)
        {
            // Never mode shows only the Never button. Card mode adds Pin to Move and Close, and
            // any other mode shows just Move and Close.
            NeverButton.Visibility = mode == HintStripMode.Never ? Visibility.Visible : Visibility.Collapsed;
            PinButton.Visibility = mode == HintStripMode.Card ? Visibility.Visible : Visibility.Collapsed;
            MoveButton.Visibility = CloseButton.Visibility
                = mode == HintStripMode.Never ? Visibility.Collapsed : Visibility.Visible;
            PinButton.IsChecked = pinned;
            // The tooltip describes what the next click will do: Unpin when pinned, Pin otherwise.
            PinButton.SetResourceReference(
                ToolTipProperty,
                pinned ? HintCatalog.StripUnpin.Key : HintCatalog.StripPin.Key);
        }

        public System.Windows.Size MeasureContent()
        {
            RootBorder.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            RootBorder.UpdateLayout();
            return RootBorder.DesiredSize;
        }

        /// <summary>
        /// Uses the same move-before-and-after-Show sequence as the card, but with no fade.
        /// </summary>
        public void Present(System.Drawing.Point topLeft)
        {
            if (_hwnd == IntPtr.Zero)
            {
                new WindowInteropHelper(this).EnsureHandle();
            }

            HintWindowHost.ApplyStyles(_hwnd, clickThrough: false);
            UpdateLayout();
            HintWindowHost.MoveTo(_hwnd, topLeft.X, topLeft.Y);

            _shown = true;
            if (!IsVisible)
            {
                Show();
            }

            HintWindowHost.MoveTo(_hwnd, topLeft.X, topLeft.Y);
        }

        /// <summary>
        /// _shown is cleared even when the strip was already hidden.
        /// </summary>
        public void Dismiss()
        {
            if (IsVisible)
            {
                Hide();
            }

            _shown = false;
        }

        // ------------------------------------------------------------ buttons

        private void PinButton_Click(object sender, RoutedEventArgs e) => PinClicked?.Invoke();
        private void MoveButton_Click(object sender, RoutedEventArgs e) => MoveClicked?.Invoke();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => CloseClicked?.Invoke();
        private void NeverButton_Click(object sender, RoutedEventArgs e) => NeverClicked?.Invoke();
    }
}
