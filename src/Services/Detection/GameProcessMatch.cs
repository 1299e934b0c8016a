using System.Runtime.InteropServices;
using System.Text;

namespace GI_Subtitles.Services.Detection;

/// <summary>
/// Decides whether a process is one of a game's processes, and whether an open
/// window belongs to that game.
/// </summary>
public static class GameProcessMatch
{
    /// <summary>
    /// Whether a running process is one of this game's — matched on the file name
    /// alone, with or without its ".exe" suffix.
    /// </summary>
    public static bool NameMatches(GameRegionProfile profile, string processName)
    {
        // Null becomes empty, and "Game.exe" and " game " both normalize to "game". An empty
        // wanted name always returns false, even against a blank profile entry.
        var wanted = Normalize(processName);
        if (profile?.ProcessNames == null || wanted.Length == 0) return false;

        foreach (var name in profile.ProcessNames)
        {
            // Blank entries are skipped so they can never match. The comparison ignores case.
            if (!string.IsNullOrWhiteSpace(name) &&
                string.Equals(Normalize(name), wanted, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// OR semantics: a window counts if its title contains ANY of the game's
    /// identifying titles.
    /// </summary>
    public static bool TitleMatches(IReadOnlyCollection<string> titles, string windowTitle)
    {
        if (titles == null || string.IsNullOrWhiteSpace(windowTitle)) return false;

        foreach (var title in titles)
        {
            // Blank titles are skipped because IndexOf with an empty string returns 0. One blank
            // entry would otherwise match every window.
            if (!string.IsNullOrWhiteSpace(title) &&
                windowTitle.IndexOf(title, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Name AND, where the profile opts in, a title.
    /// </summary>
    public static bool Matches(GameRegionProfile profile, string processName, string windowTitle)
        => NameMatches(profile, processName)
           && (!profile.RequiresWindowTitle || TitleMatches(profile.WindowTitles, windowTitle));

    /// <summary>
    /// Of these PIDs, the ones that own a visible top-level window whose title is
    /// one of the given titles.
    /// </summary>
    /// <remarks>
    /// <paramref name="windows"/>, when supplied, is the window list to match
    /// against and replaces an <c>EnumWindows</c> pass of its own. Without it,
    /// this walks the desktop's visible windows itself.
    /// </remarks>
    public static HashSet<uint> WithTitledWindow(
        IReadOnlyCollection<string> titles, IReadOnlyCollection<uint> pids,
        IEnumerable<TopWindow>? windows = null)
    {
        var found = new HashSet<uint>();
        if (pids == null || pids.Count == 0 || titles == null || titles.Count == 0) return found;

        // A set gives constant-time lookups however many PIDs are passed. Duplicate PIDs also
        // collapse, so the early stop below counts distinct processes only.
        var wanted = new HashSet<uint>(pids);

        // A supplied list is taken as given. Visibility is not rechecked, and the list is always
        // walked to its end.
        if (windows != null)
        {
            foreach (var window in windows)
            {
                if (wanted.Contains(window.ProcessId) && TitleMatches(titles, window.Title))
                    found.Add(window.ProcessId);
            }

            return found;
        }

        // GetWindowText copies at most Capacity − 1 characters. Any part of a title past the 255th
        // character is never compared.
        var buffer = new StringBuilder(256);

        EnumWindows((hWnd, _) =>
        {
            if (!IsWindowVisible(hWnd)) return true;

            GetWindowThreadProcessId(hWnd, out var windowPid);
            // A PID that is already found needs no further title reads, which saves a
            // GetWindowText call per extra window.
            if (!wanted.Contains(windowPid) || found.Contains(windowPid)) return true;

            buffer.Clear();
            GetWindowText(hWnd, buffer, buffer.Capacity);

            if (TitleMatches(titles, buffer.ToString())) found.Add(windowPid);

            // Stop walking the desktop as soon as every contender is identified.
            return found.Count < wanted.Count;
        }, IntPtr.Zero);

        return found;
    }

    /// <summary>
    /// The PIDs of this game's own processes: every same-named process when the
    /// game is known by its process alone, or only those owning a titled window
    /// when it is known by both.
    /// </summary>
    public static HashSet<uint> GameProcesses(
        GameRegionProfile profile, IReadOnlyCollection<uint> byName,
        IEnumerable<TopWindow>? windows = null)
    {
        // A null PID list yields an empty set, not an exception.
        if (byName == null) return new HashSet<uint>();

        // A null profile, or one that is not gated by title, returns every PID found by name
        // unchanged.
        if (profile?.RequiresWindowTitle != true)
            return new HashSet<uint>(byName);

        return WithTitledWindow(profile.WindowTitles, byName, windows);
    }

    private static string Normalize(string processName)
    {
        var name = (processName ?? string.Empty).Trim();
        // Only one trailing ".exe" is removed, so "a.exe.exe" becomes "a.exe".
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name[..^".exe".Length]
            : name;
    }

    // A visible top-level window: the process owning it and its title.
    public readonly record struct TopWindow(uint ProcessId, string Title);

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);
}
