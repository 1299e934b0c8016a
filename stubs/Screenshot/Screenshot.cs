// Stands in for the Screenshot screen-region library (Screenshot.Screenshot.GetRegion and CaptureRegion), which
// can't be had here: a full-screen window the player drags a rectangle on, and a GDI copy of a screen region.
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Screenshot;

/// <summary>Picks and captures screen regions, in physical (device) pixels of the virtual screen.</summary>
public static class Screenshot
{
    private const int SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;

    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr src, int srcX, int srcY, int rop);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);

    /// <summary>
    /// Lets the player drag a rectangle over the whole desktop; Escape or the right button cancels.
    /// While dragging, a selection <paramref name="overlapPredicate"/> answers true for is outlined in red.
    /// </summary>
    /// <returns>The rectangle in physical pixels, or <see cref="Rect.Empty"/> when cancelled.</returns>
    public static Rect GetRegion(Func<Rect, bool>? overlapPredicate = null)
    {
        var window = new RegionWindow(overlapPredicate);
        return window.ShowDialog() == true ? window.Selection : Rect.Empty;
    }

    /// <summary>A copy of what the screen shows in <paramref name="region"/> (physical pixels), at 96 DPI.</summary>
    public static BitmapSource CaptureRegion(Rect region)
    {
        int x = (int)Math.Round(region.X), y = (int)Math.Round(region.Y);
        int width = (int)Math.Round(region.Width), height = (int)Math.Round(region.Height);
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        var old = SelectObject(memory, bitmap);
        try
        {
            // CAPTUREBLT takes layered windows along, as the player sees them.
            if (!BitBlt(memory, 0, 0, width, height, screen, x, y, SRCCOPY | CAPTUREBLT))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The bitmap is taken out of the DC before WPF copies it.
            SelectObject(memory, old);
            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        finally
        {
            SelectObject(memory, old);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    /// <summary>A dimmed, borderless window over the virtual screen with the rectangle being dragged.</summary>
    private sealed class RegionWindow : Window
    {
        private readonly Func<Rect, bool>? _overlaps;
        private readonly Rectangle _box = new() { Stroke = Brushes.White, StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)) };
        private Point? _start;

        /// <summary>The dragged rectangle in physical pixels; set when the button is released.</summary>
        public Rect Selection { get; private set; } = Rect.Empty;

        public RegionWindow(Func<Rect, bool>? overlaps)
        {
            _overlaps = overlaps;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = false;
            // Nearly clear, but not fully: a fully transparent pixel would let the clicks through.
            Background = new SolidColorBrush(Color.FromArgb(0x50, 0, 0, 0));
            Cursor = Cursors.Cross;
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            _box.Visibility = Visibility.Collapsed;
            Content = new Canvas { Children = { _box } };
            Loaded += (_, _) => Activate();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Escape) DialogResult = false;
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            DialogResult = false;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _start = e.GetPosition(this);
            CaptureMouse();
            Draw(new Rect(_start.Value, _start.Value));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_start is { } start) Draw(new Rect(start, e.GetPosition(this)));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_start is not { } start) return;
            ReleaseMouseCapture();
            Selection = ToScreen(new Rect(start, e.GetPosition(this)));
            DialogResult = true;
        }

        private void Draw(Rect r)
        {
            Canvas.SetLeft(_box, r.X);
            Canvas.SetTop(_box, r.Y);
            _box.Width = r.Width;
            _box.Height = r.Height;
            _box.Visibility = Visibility.Visible;
            _box.Stroke = _overlaps?.Invoke(ToScreen(r)) == true ? Brushes.Red : Brushes.White;
        }

        /// <summary>Window units to physical screen pixels: PointToScreen applies the window's DPI.</summary>
        private Rect ToScreen(Rect r) => new(PointToScreen(r.TopLeft), PointToScreen(r.BottomRight));
    }
}
