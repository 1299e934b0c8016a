using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using GI_Subtitles.Services.Capture;
using GI_Subtitles.Services.Rendering;
using GI_Subtitles.Views;

namespace GI_Subtitles;

/// <summary>
/// The overlay: a topmost, borderless, transparent window over the game that shows the translated
/// line on a <see cref="SubtitleCard"/>. Clicks pass through it and it never takes focus, so the
/// game keeps the keyboard and mouse.
/// </summary>
public class MainWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_LAYERED = 0x80000;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const int MDT_EFFECTIVE_DPI = 0;

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

    private struct POINT { public int X, Y; }

    /// <summary>
    /// The card the line is shown on. It stays collapsed until the translation loop (a later
    /// issue) fills it, places the window and shows it.
    /// </summary>
    public SubtitleCard Card { get; } = new() { Visibility = Visibility.Collapsed };

    /// <summary>TEMPORARY (w8, to compile in its copy; w7's live loop defines these): the loaded matcher and the OCR engine.</summary>
    public GI_Subtitles.Services.Translation.OptimizedMatcher? Matcher { get; private set; }
    public PaddleOCRSharp.PaddleOCREngine? OcrEngine { get; private set; }

    /// <summary>True while the user has hidden the subtitles with their shortcut.</summary>
    public bool SubtitlesHidden { get; private set; }

    public MainWindow()
    {
        Title = "Kaption";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Card.ApplyStyle(OverlayStyle.FromConfig());
        Content = Card;
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Click-through (transparent + layered), never activated, and out of Alt+Tab.
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE)
                | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            if (CaptureVisibility.AsksWindowsToHide(CaptureVisibility.ShowInRecordings))
                TryExcludeFromCapture(hwnd);
        };
    }

    /// <summary>Hides or shows the subtitles (the 9002 shortcut); the card keeps its line meanwhile.</summary>
    public void ToggleSubtitles()
    {
        SubtitlesHidden = !SubtitlesHidden;
        Visibility = SubtitlesHidden ? Visibility.Hidden : Visibility.Visible;
    }

    /// <summary>A monitor's scale (effective DPI / 96), so physical pixels can become DIPs; 1 when Windows does not answer.</summary>
    public static double GetScaleForScreen(System.Windows.Forms.Screen screen)
    {
        var b = screen.Bounds;
        var monitor = MonitorFromPoint(new POINT { X = b.Left + b.Width / 2, Y = b.Top + b.Height / 2 }, MONITOR_DEFAULTTONEAREST);
        return GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpi, out _) == 0 ? dpi / 96.0 : 1.0;
    }

    /// <summary>Asks Windows to leave a window out of screenshots, recordings and screen capture; false when it refuses.</summary>
    public static bool TryExcludeFromCapture(IntPtr hwnd) =>
        hwnd != IntPtr.Zero && SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);
}
