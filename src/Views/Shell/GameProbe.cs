using System.Runtime.InteropServices;
using System.Text;
using GI_Subtitles.Services.Detection;

namespace GI_Subtitles.Views.Shell;

/// <summary>Answers two questions straight from the OS, on the calling thread: does the probe's game exist,
/// and is anything of it in front? Processes are classified by image file name. Every query has a
/// meaningful outcome, so nothing raises: a process that cannot be opened counts as gone.</summary>
public sealed class GameProbe
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint StillActive = 259;
    private const int ErrorInvalidParameter = 87;
    private uint _gamePid;
    private string _namesKey;
    private DateTime _lastFullScanUtc = DateTime.MinValue;

    /// <summary>The minimum time between two full scans of the process list.</summary>
    public static readonly TimeSpan FullScanInterval = TimeSpan.FromSeconds(5);

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder exeName, ref int size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr handle);

    /// <summary>The process the last running verdict was built on, or 0 when there is none.</summary>
    public uint GamePid => _gamePid;

    /// <summary>The two facts the probe reports. Running: a process of the configured game exists.
    /// Foreground: that process owns the in-front window.</summary>
    public readonly record struct Result(bool Running, bool Foreground);

    /// <summary>Asks the OS. processNames are the game's process names. When requiredTitles is given, a
    /// matching process also needs a window with one of those titles.</summary>
    public Result Probe(IReadOnlyCollection<string> processNames, DateTime nowUtc, IReadOnlyCollection<string> requiredTitles = null)
    {
        if (processNames is null || processNames.Count == 0) return default;

        // The key covers names and titles, so changing either one drops the cached pid and the
        // scan timer. For example, names a,b with no titles give "a|b#".
        var key = string.Join("|", processNames) + "#" + (requiredTitles is null ? "" : string.Join("|", requiredTitles));
        if (!string.Equals(key, _namesKey, StringComparison.OrdinalIgnoreCase))
        {
            _namesKey = key;
            // A pid cached under another game's names must not be reported for this one.
            _gamePid = 0;
            _lastFullScanUtc = DateTime.MinValue;
        }

        // The foreground window is read once per probe, so the in-front test and the Foreground
        // flag agree on the same window.
        var fg = GetForegroundWindow();
        var fgPid = ProcessIdOf(fg);
        bool GameInFront() => fgPid != 0 && Matches(ImageNameOf(fgPid), processNames)
            && (requiredTitles is null || GameProcessMatch.TitleMatches(requiredTitles, TitleOf(fg)));

        if (_gamePid != 0)
        {
            var alive = IsAlive(_gamePid);
            // A null from IsAlive means undecidable, and it skips both the image check and the
            // verdict.
            if (alive == true)
            {
                var image = ImageNameOf(_gamePid);
                // A null image (unreadable) keeps the process alive; only a readable, different
                // name disowns the pid.
                if (image is not null && !Matches(image, processNames)) alive = false; // pid recycled to an unrelated process
            }
            if (alive == true) return new Result(true, fgPid == _gamePid || GameInFront());
            // When liveness is undecidable inside the scan interval, the last verdict is kept as
            // still running rather than flickering to stopped.
            if (alive == false) _gamePid = 0;
            else if (nowUtc - _lastFullScanUtc < FullScanInterval) return new Result(true, fgPid == _gamePid);
        }

        // Asking about the in-front process is cheaper than enumerating the whole process list.
        if (GameInFront()) { _gamePid = fgPid; return new Result(true, true); }
        // Full scans are throttled to one per FullScanInterval; between scans a game that is not
        // in front reads as not running.
        if (nowUtc - _lastFullScanUtc < FullScanInterval) return default;
        // The scan time is stamped before the walk, so a failed or empty scan still waits out the
        // interval.
        _lastFullScanUtc = nowUtc;
        var matching = ListGameProcesses(processNames);
        if (requiredTitles is not null && matching.Count > 0)
            matching = GameProcessMatch.WithTitledWindow(requiredTitles, matching, null);
        if (matching.Count == 0) { _gamePid = 0; return default; }
        // The cached pid is kept while it is still among the matches, so the reported GamePid
        // stays stable; otherwise an arbitrary member of the set is taken.
        if (_gamePid == 0 || !matching.Contains(_gamePid))
            foreach (var pid in matching) { _gamePid = pid; break; }
        return new Result(true, matching.Contains(fgPid));
    }

    /// <summary>The image file name, without directory or extension, is the identity. Pure: true when
    /// imageName is one of the probe's processes, ignoring case. An empty name matches nothing.</summary>
    public static bool Matches(string imageName, IReadOnlyCollection<string> processNames)
    {
        if (string.IsNullOrEmpty(imageName)) return false;
        // Blank configured names are ignored so they cannot match anything.
        foreach (var p in processNames) if (!string.IsNullOrWhiteSpace(p)
            && string.Equals(p, imageName, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>The in-front process's image name, or null.</summary>
    public static string ForegroundImageName()
    {
        var pid = ProcessIdOf(GetForegroundWindow());
        return pid == 0 ? null : ImageNameOf(pid);
    }

    /// <summary>Every live process carrying one of the probe's image names, as pids. A process that exits during
    /// the walk, or one whose id cannot be read, is skipped.</summary>
    private static HashSet<uint> ListGameProcesses(IReadOnlyCollection<string> processNames)
    {
        var pids = new HashSet<uint>();
        foreach (var name in processNames)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Starts empty so a failed lookup falls through to an empty result.
            System.Diagnostics.Process[] found = [];
            try { found = System.Diagnostics.Process.GetProcessesByName(name); }
            catch { /* Process-store read failed - treat as none */ }
            foreach (var proc in found)
            {
                try { pids.Add((uint)proc.Id); }
                catch { /* exited mid-walk */ }
                finally { proc.Dispose(); }
            }
        }
        return pids;
    }

    private static uint ProcessIdOf(IntPtr window)
    {
        if (window == IntPtr.Zero) return 0;
        // The return value (thread id) is unused; pid stays 0 when the window is gone.
        GetWindowThreadProcessId(window, out var pid);
        return pid;
    }

    /// <summary>The window's title, read into a buffer of 256 characters.</summary>
    private static string TitleOf(IntPtr window)
    {
        var sb = new StringBuilder(256);
        GetWindowText(window, sb, sb.Capacity);
        return sb.ToString();
    }

    private static string ImageNameOf(uint pid)
    {
        // Limited information is enough for a file name.
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (handle == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            var size = sb.Capacity;
            // The buffer holds 1024 characters; a longer path makes the call fail and yields null.
            return QueryFullProcessImageName(handle, 0, sb, ref size) ? System.IO.Path.GetFileNameWithoutExtension(sb.ToString()) : null;
        }
        finally { CloseHandle(handle); }
    }

    /// <summary>true alive, false gone (the pid is reusable again), null undecidable.</summary>
    private static bool? IsAlive(uint pid)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (handle == IntPtr.Zero)
            return Marshal.GetLastWin32Error() == ErrorInvalidParameter ? false : null;
        // A process whose real exit code is 259 is indistinguishable from a live one here.
        try { return GetExitCodeProcess(handle, out var code) ? code == StillActive : null; }
        finally { CloseHandle(handle); }
    }
}
