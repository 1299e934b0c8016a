using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GI_Subtitles.Services.Detection;

/// <summary>Finds the running game's window and where its picture sits on screen.</summary>
public static class GameWindowDetector
{
    /// <summary>The game's client area, in screen pixels.</summary>
    public readonly record struct WindowInfo(int GameX, int GameY, int GameW, int GameH);

    /// <summary>
    /// The client area of the main window of one of the game's processes (by name, and by title where
    /// the profile asks); null when none is open, or it is minimised.
    /// </summary>
    public static WindowInfo? FindGameWindow(GameRegionProfile profile)
    {
        var processes = Process.GetProcesses();
        try
        {
            var byName = processes.Where(p => GameProcessMatch.NameMatches(profile, p.ProcessName))
                .Select(p => (uint)p.Id).ToList();
            var gamePids = GameProcessMatch.GameProcesses(profile, byName);
            foreach (var process in processes)
            {
                if (!gamePids.Contains((uint)process.Id)) continue;
                IntPtr window = process.MainWindowHandle;
                if (window == IntPtr.Zero || IsIconic(window) || !GetClientRect(window, out var client)) continue;
                var origin = new NativePoint();
                if (client.Right <= 0 || client.Bottom <= 0 || !ClientToScreen(window, ref origin)) continue;
                return new WindowInfo(origin.X, origin.Y, client.Right, client.Bottom);
            }
            return null;
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr window, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(IntPtr window, ref NativePoint point);
}
