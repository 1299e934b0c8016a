/*
 * Works out where the look preview sits on screen, in device-independent units. Compute turns a
 * physical-pixel capture region string into a LookScene holding the monitor, the area and a label,
 * and swaps in the game window's frame when one large enough is supplied. FindGameWindow finds
 * that frame in physical pixels by scanning the processes named in the game's profile. PanelRect
 * and TextWidth then size and place the overlay panel and its text against the scene.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Themes;

namespace GI_Subtitles.Views.Shell;

public static class LookGeometry
{
    /// <summary>
    /// Asks DWM for the visible frame, without the invisible resize border that GetWindowRect
    /// includes.
    /// </summary>
    private const int DwmaExtendedFrameBounds = 9;

    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out RECT rect);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(
        nint hwnd, int attribute, out RECT value, int size);
    /// <summary>
    /// Field order matches the Win32 RECT so the out parameters marshal directly.
    /// </summary>
    private struct RECT { public int Left, Top, Right, Bottom; }

    public static Rect PanelRect(LookScene scene, int padVertical, int padHorizontal,
                                 Size panel, double referenceWindowHeight)
    {
        // The gap is the panel height plus a 10-unit margin and is used both for placement and for
        // the clamp below.
        var gap = panel.Height + 10;
        var top = Services.Rendering.OverlayPlacement.WindowTop(
            scene.Area.Top, scene.Area.Height, padVertical, referenceWindowHeight, gap);

        // Keeps the panel's bottom plus its margin on the monitor; if the gap exceeds the monitor
        // height, Math.Max wins and the panel sits at the monitor top.
        top = Math.Max(scene.Monitor.Top, Math.Min(top, scene.Monitor.Bottom - gap));

        // Centres the panel on the monitor, not on the area, shifted by padHorizontal: a monitor
        // at 0 that is 1920 wide, pad 0 and a 400-wide panel give x = 760.
        return new Rect(
            scene.Monitor.Left + scene.Monitor.Width / 2.0 + padHorizontal - panel.Width / 2.0,
            top + 5,
            panel.Width, panel.Height);
    }
    public static double TextWidth(LookScene scene, int maxOverlayWidth)
    {
        // Widens the area by a net 168 units, so an area 1000 wide gives 1168; a maxOverlayWidth
        // of zero or less means no cap.
        var natural = scene.Area.Width + 200.0 - 32.0;
        return maxOverlayWidth > 0
            ? Math.Min(maxOverlayWidth, natural)
            : natural;
    }

    public static LookScene Compute(
        string region, double scale, string game, Rect? gameWindowPx,
        Func<string, string, string> L)
    {
        // A zero or negative scale would flip or blow up every division below, so it is treated as
        // 1.
        if (scale <= 0) scale = 1;

        // Physical pixels to DIPs by dividing
        Screen screen;
        Rect area;
        if (CaptureRegionValidator.TryParse(region, out var x, out var y, out var w, out var h)
            && w > 0 && h > 0)
        {
            // The monitor is chosen from the region's centre while still in physical pixels,
            // before the area is divided by scale.
            screen = Screen.FromPoint(new System.Drawing.Point(x + w / 2, y + h / 2));
            area = new Rect(x / scale, y / scale, w / scale, h / scale);
        }
        else
        {
            // An unparsable or zero-size region leaves the area empty, which routes the scene
            // through the game's profile below.
            screen = Screen.PrimaryScreen!;
            area = Rect.Empty;
        }

        var monitorScale = MonitorScale(screen);
        var b = screen.Bounds;
        // Monitor bounds are divided by that monitor's own scale rather than the scale argument.
        var monitor = new Rect(b.Left / monitorScale, b.Top / monitorScale, b.Width / monitorScale, b.Height / monitorScale);
        // Digits pulled from the device name give the monitor number; with none, or none that
        // parse, the label shows 1.
        var digits = new string((screen.DeviceName ?? string.Empty).Where(char.IsDigit).ToArray());
        var monitorLabel = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            L("shell_Region_Monitor_Format", "Monitor {0} · {1}×{2}"),
            int.TryParse(digits, out var number) ? number : 1,
            b.Width, b.Height);
        var scene = area.IsEmpty
            ? LookScene.FromProfile(monitor, game, monitorLabel)
            : new LookScene(monitor, monitor, area, monitorLabel, false);

        // Chooses the game window's exact screen frame over the region's bounding
        // box instead
        if (gameWindowPx is { } gw && gw.Width > 200 && gw.Height > 150)
        {
            // Uses the same 200×150 minimum as FindGameWindow; the label reports physical pixels
            // while the frame is in units.
            var frame = new Rect(gw.X / monitorScale, gw.Y / monitorScale, gw.Width / monitorScale, gw.Height / monitorScale);
            var label = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                L("look_Frame_Game_Format", "Game window · {0}×{1}"), (int)gw.Width, (int)gw.Height);
            // The record copy keeps the monitor and area and replaces only the frame, label and
            // flag.
            scene = scene with { Frame = frame, Label = label, IsGameWindow = true };
        }
        return scene;
    }

    private static double MonitorScale(Screen screen)
    {
        // Any failure to read the screen's scale falls back to 1, so conversions leave pixels
        // unchanged.
        try { return MainWindow.GetScaleForScreen(screen); }
        catch (Exception) { return 1; }
    }

    public static Rect? FindGameWindow(string? game)
    {
        try
        {
            // With no profile, or no process names in it, the loop does nothing and the method
            // returns null.
            var profile = GameRegionProfile.Get(game);
            foreach (var name in profile?.ProcessNames ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Each process is disposed by the using block, including on continue and on
                // return.
                foreach (var p in Process.GetProcessesByName(name))
                using (p)
                {
                    nint h;
                    // Reading the handle can throw if the process has exited, so such a process is
                    // skipped.
                    try { h = p.MainWindowHandle; } catch { continue; }
                    // Windows with no handle, hidden windows and minimized windows are passed
                    // over.
                    if (h == IntPtr.Zero || !IsWindowVisible(h) || IsIconic(h)) continue;
                    if (profile!.RequiresWindowTitle
                        && !GameProcessMatch.TitleMatches(profile.WindowTitles, MainTitleOf(p))) continue;
                    // A nonzero DWM result falls back to GetWindowRect, and the process is skipped
                    // only when both fail.
                    if (DwmGetWindowAttribute(h, DwmaExtendedFrameBounds, out var r,
                            Marshal.SizeOf<RECT>()) != 0
                        && !GetWindowRect(h, out r)) continue;
                    // The first window larger than 200×150 wins; smaller ones keep the search
                    // going.
                    if (r.Right - r.Left > 200 && r.Bottom - r.Top > 150)
                        return new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
                }
            }
        }
        catch (Exception) { }
        // Reached when nothing matched or when any exception above was swallowed.
        return null;
    }
    private static string? MainTitleOf(Process p)
    {
        // The title read throws once the process has exited; null then goes to the title match.
        try { return p.MainWindowTitle; }
        catch (InvalidOperationException) { return null; }
    }
}
