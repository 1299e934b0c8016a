using GI_Subtitles.Services.Detection;

namespace GI_Subtitles.Views.Shell;

/// <summary>Process spotting for the "Your game started" prompt. It sweeps the process list once and keeps
/// only process names and ids. Matching is a pure function over that list; the part that reads the process
/// list is a thin wrapper around it.</summary>
public static class GameDetection
{
    /// <summary>One pass over the process list: the id of the game that is running, or null. Only the
    /// process names and ids are taken. A process that has exited by the time its name is read, or that
    /// refuses to be read, is skipped.</summary>
    public static string FindRunningGame()
    {
        System.Diagnostics.Process[] processes;
        try { processes = System.Diagnostics.Process.GetProcesses(); }
        catch (Exception ex)
        {
            Common.Logger.Log.Info("GameDetection: process list unavailable: " + ex.Message);
            return null;
        }

        // Capacity is the raw count; skipped processes only leave the list shorter.
        var running = new List<RunningProcess>(processes.Length);
        foreach (var proc in processes)
        {
            // The cast to uint is safe for process ids, which are never negative; reading Id or
            // ProcessName on an exited process throws, hence the per-process catch.
            try { running.Add(new RunningProcess(proc.ProcessName, (uint)proc.Id)); }
            catch { /* exited mid-enumeration, or not ours to read */ }
            finally { proc.Dispose(); }
        }
        return Match(running);
    }

    /// <summary>Pure matching over a process list. The result is the first registered game, in registry order,
    /// that has a live game process among the processes carrying its names. Windows, when given, are passed on
    /// to confirm them. A profile with no such process is skipped. When no game is running the result is null.</summary>
    public static string Match(IReadOnlyCollection<RunningProcess> running,
                               IEnumerable<GameProcessMatch.TopWindow> windows = null)
    {
        // An empty snapshot can match nothing, so the registry walk is skipped.
        if (running is null || running.Count == 0) return null;
        foreach (var profile in GameRegionProfile.RegisteredProfiles)
        {
            // All pids under one profile's names are gathered first, so the confirmation step sees
            // every candidate at once rather than one at a time.
            var pids = new List<uint>();
            foreach (var process in running)
                if (GameProcessMatch.NameMatches(profile, process.Name)) pids.Add(process.Id);
            // A name hit alone is not enough; the profile counts only when GameProcesses keeps at
            // least one of its pids.
            if (pids.Count > 0 && GameProcessMatch.GameProcesses(profile, pids, windows).Count > 0)
                return profile.GameId;
        }
        return null;
    }

    /// <summary>One row of the process snapshot the matcher reads: a name and a pid, nothing else.</summary>
    public readonly record struct RunningProcess(string Name, uint Id);
}
