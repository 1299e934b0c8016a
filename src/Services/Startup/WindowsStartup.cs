using System.IO;
using System.Reflection;
using GI_Subtitles.Common;
using log4net;
using Microsoft.Win32;

namespace GI_Subtitles.Services.Startup;

/// <summary>
/// Whether the player started Kaption when Windows starts: one entry in the signed-in user's Run key.
///
/// <para>
/// The entry is named for Kaption and kept only while the setting is on. The name a previous build
/// gave it is still recognised, so that entry is replaced or removed like Kaption's own.
/// </para>
/// </summary>
public static class WindowsStartup
{
    /// <summary>The GameSettings key the player's choice is kept under.</summary>
    public const string SettingKey = "AutoStart";

    /// <summary>The name of Kaption's own entry.</summary>
    public const string ValueName = "Kaption";

    /// <summary>The name a previous build gave its entry: only ever looked for, never written again.</summary>
    private static readonly string[] LegacyValueNames = ["GI-Subtitles"];

    /// <summary>The executables Kaption has ever been: the entry is told apart from one it does not own by what it starts.</summary>
    private static readonly string[] OwnBinaryStems = ["Kaption", "GI-Subtitles"];

    /// <summary>The command the entry runs: the quoted executable with <c>--tray</c>, so it opens quietly to the icon by the clock.</summary>
    public static string CommandFor(string executablePath)
        => "\"" + executablePath + "\" --tray";

    /// <summary>
    /// The Kaption executable, if this run is one.
    ///
    /// A run started any other way cannot know where the program stays, so it gets no executable
    /// rather than pointing the player's entry at some other copy.
    /// </summary>
    public static string? ResolveExecutable(string? processPath, string? entryAssemblyPath, Func<string, bool> fileExists)
    {
        // The process itself counts only when its file is named as one of Kaption's executables; a
        // host that started the assembly, such as dotnet, falls through to the entry assembly
        // instead.
        if (IsOwnBinary(processPath, ".exe"))
            return processPath;

        // Otherwise the executable beside the entry assembly, when it exists.
        if (string.IsNullOrWhiteSpace(entryAssemblyPath))
            return null;

        // An assembly "C:\App\Kaption.dll" gives "C:\App\Kaption.exe", which is taken only when
        // that file exists and carries one of the own names.
        var candidate = Path.ChangeExtension(entryAssemblyPath, ".exe");
        // A missing file check is treated as "does not exist", so no path is returned without
        // having been checked.
        return IsOwnBinary(candidate, ".exe") && fileExists is not null && fileExists(candidate)
            ? candidate
            : null;
    }

    /// <summary>
    /// The program a command starts, with the quotes stripped. Kaption writes a quoted executable with
    /// arguments after it, so this reads back the executable no matter which form the entry was left in.
    /// </summary>
    public static string TargetOf(string? command)
    {
        // Empty, null or blank commands give an empty target, which no own-binary test accepts.
        if (string.IsNullOrWhiteSpace(command))
            return string.Empty;

        var trimmed = command.Trim();
        // Trim leaves at least one character here, so the first index is always present.
        if (trimmed[0] == '"')
        {
            var close = trimmed.IndexOf('"', 1);
            // An opening quote with no closing one gives everything after it, for example
            // "\"C:\A\Kaption.exe" gives "C:\A\Kaption.exe".
            return close > 0 ? trimmed.Substring(1, close - 1) : trimmed.Substring(1);
        }

        // Left unquoted, the path ends at the first of the executable's extensions that is followed
        // by the end of the command or a space.
        foreach (var extension in new[] { ".exe", ".dll" })
        {
            // The search is case-insensitive, so ".EXE" written by hand still ends the path.
            var index = trimmed.IndexOf(extension, StringComparison.OrdinalIgnoreCase);
            while (index >= 0)
            {
                var end = index + extension.Length;
                // An extension inside a folder name, as in "C:\x.exe.d\Kaption.exe --tray", is
                // skipped because a backslash rather than a space or the end follows it.
                if (end == trimmed.Length || char.IsWhiteSpace(trimmed[end]))
                    return trimmed.Substring(0, end);

                // The next search starts one past the last hit, so overlapping matches are still
                // found and the loop always ends.
                index = trimmed.IndexOf(extension, index + 1, StringComparison.OrdinalIgnoreCase);
            }
        }

        // With no extension found, the whole trimmed command is treated as the program.
        return trimmed;
    }

    /// <summary>
    /// Whether an entry is Kaption's: under its own name or one a previous build used, or starting a
    /// program of its own wherever the player moves the bundle.
    ///
    /// The file's own name is what ties the entry to Kaption and its predecessor.
    /// </summary>
    public static bool IsOurs(string? name, string? command)
    {
        // The name alone is enough, whatever the command says, so an entry under Kaption's name
        // that points anywhere is replaced or removed.
        if (string.Equals(name, ValueName, StringComparison.OrdinalIgnoreCase))
            return true;

        // A null name matches neither known name and falls through to the command test.
        if (LegacyValueNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            return true;

        var target = TargetOf(command);
        // A dll target covers an entry that starts the assembly through a host.
        return IsOwnBinary(target, ".exe") || IsOwnBinary(target, ".dll");
    }

    /// <summary>One of Kaption's own files, not a name some other program happens to use.</summary>
    private static bool IsOwnBinary(string? path, string extension)
    {
        // Null or blank paths are never Kaption's.
        if (string.IsNullOrWhiteSpace(path))
            return false;

        string name;
        try
        {
            // Characters a path may not hold can throw here; such a path is simply not one of
            // ours.
            name = Path.GetFileName(path.Trim());
        }
        catch (ArgumentException)
        {
            return false;
        }

        // Both the extension and the stem must match: "Kaption.txt" or "KaptionHelper.exe" are not
        // ours.
        return string.Equals(Path.GetExtension(name), extension, StringComparison.OrdinalIgnoreCase)
            && OwnBinaryStems.Contains(Path.GetFileNameWithoutExtension(name), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// What the Run key should end up as: nothing when the setting is off, otherwise the entry for
    /// this <paramref name="executablePath"/> - and in either case the removal of every entry that is
    /// Kaption's but no longer wanted.
    ///
    /// The command an entry runs is taken back apart with <see cref="TargetOf"/> and inspected for its
    /// own name, rather than compared as the raw line, so a command written by an older build in a slightly
    /// different form is still recognised as Kaption's and replaced. Only an entry that starts some other
    /// program is not the player's to collect, and is left exactly as it is.
    /// </summary>
    public static RunKeyPlan Plan(bool enabled, string? executablePath, IReadOnlyDictionary<string, string> values)
    {
        // A null set of values is read as an empty key, so the plan is empty rather than failing.
        values ??= new Dictionary<string, string>();
        var ours = values.Where(v => IsOurs(v.Key, v.Value)).ToList();

        // When off, every entry that is ours is removed, under its own name, a legacy name, or any
        // name that starts our executable.
        if (!enabled)
            return new RunKeyPlan(ours.Select(v => v.Key).ToList(), null);

        // With no executable the plan touches nothing, not even stale entries, so an unknown copy
        // never clears the player's registration.
        if (string.IsNullOrWhiteSpace(executablePath))
            return new RunKeyPlan(Array.Empty<string>(), null);

        var wanted = CommandFor(executablePath);

        // Its own name is freed for the command it should now run; any other named copy is removed.
        var removing = ours.Where(v => !string.Equals(v.Key, ValueName, StringComparison.OrdinalIgnoreCase)).Select(v => v.Key).ToList();
        // The command must match exactly, case included, for the entry to be left as it is;
        // anything else is rewritten.
        var current = ours.Any(v => string.Equals(v.Key, ValueName, StringComparison.OrdinalIgnoreCase) && string.Equals(v.Value, wanted, StringComparison.Ordinal));

        // The own name is never in the removal list, so the later Set overwrites it instead of
        // racing a delete.
        return new RunKeyPlan(removing, current ? null : wanted);
    }

    /// <summary>
    /// Carries the setting out: removes every entry that is Kaption's but no longer wanted, then writes
    /// the entry the setting needs. What the key holds afterwards is <see cref="Plan"/> applied to it.
    /// </summary>
    public static RunKeyPlan Apply(bool enabled, string? executablePath, IRunKeyStore store)
    {
        // The key is read once; the plan works from that snapshot.
        var plan = Plan(enabled, executablePath, store.ReadAll());

        // Deletions come first, so if one throws, nothing new has been written yet.
        foreach (var name in plan.Delete)
            store.Delete(name);

        // Only the own name is ever written, never a legacy one.
        if (plan.SetCommand is not null)
            store.Set(ValueName, plan.SetCommand);

        return plan;
    }

    /// <summary>
    /// Takes the player's Run entry back out on uninstall. Any failure is swallowed so the uninstall
    /// goes on.
    /// </summary>
    public static void RemoveForUninstall()
    {
        try
        {
            var executable = ResolveExecutable(Environment.ProcessPath, Assembly.GetEntryAssembly()?.Location, File.Exists);
            // The store is opened through a factory, so the registry is not opened at all when the
            // run may not touch it.
            RemoveForUninstall(E2EMode.IsActive, executable, () => new RegistryRunKeyStore());
        }
        catch
        {
            // End a program the player is uninstalling even when its registration cannot be taken out.
        }
    }

    /// <summary>
    /// <see cref="RemoveForUninstall()"/> with the conditions and the store spelled out, so the rule that
    /// protects a real registration can be checked without the process running. A registration is only
    /// touched when this is the player's Kaption, and never in the run that exists to test the program.
    /// </summary>
    internal static void RemoveForUninstall(bool e2eMode, string? executablePath, Func<IRunKeyStore> openStore)
    {
        // The check comes before the store is opened, so a test run or an unknown copy leaves the
        // registry untouched.
        if (!MayTouchRunKey(e2eMode, executablePath))
            return;

        try
        {
            // Turning off needs no executable: every entry that is ours is removed.
            Apply(false, null, openStore());
        }
        catch
        {
            // End a program the player is uninstalling even when its registration cannot be taken out.
        }
    }

    /// <summary>
    /// Whether this run may write to the Run key at all: never in the testing mode, and never from a
    /// run that was handed no executable of its own.
    /// </summary>
    public static bool MayTouchRunKey(bool e2eMode, string? executablePath)
        => !e2eMode && !string.IsNullOrWhiteSpace(executablePath);

    /// <summary>
    /// Reseats the Run entry from a saved choice at start: writes it when on, takes it out when off,
    /// and does nothing in a process that is somebody else's Kaption (see <see cref="MayTouchRunKey"/>).
    ///
    /// A failure is logged as a warning and never stops the program.
    /// </summary>
    public static void ApplySetting(bool enabled)
    {
        try
        {
            var executable = ResolveExecutable(Environment.ProcessPath, Assembly.GetEntryAssembly()?.Location, File.Exists);
            // Checked before both writing and removing, so a run that cannot name its own
            // executable never changes the key.
            if (!MayTouchRunKey(E2EMode.IsActive, executable))
            {
                // Logged so that a startup that never happens can be explained from the diagnostics.
                Logger.Log.Info("Start with Windows: not the player's Kaption (test mode, or started through another program); the Run entry is left as it is.");
                return;
            }

            var plan = Apply(enabled, executable, new RegistryRunKeyStore());
            // A run that found the key already as wanted logs nothing.
            if (!plan.IsNoOp)
                Logger.Log.Info($"Start with Windows: {(enabled ? "on" : "off")}; removed {plan.Delete.Count} entr{(plan.Delete.Count == 1 ? "y" : "ies")}" + (plan.SetCommand is null ? "." : $", registered {plan.SetCommand}."));
        }
        catch (Exception ex)
        {
            // Only the message is logged; the caller goes on as if nothing happened.
            Logger.Log.Warn("Start with Windows: could not update the Run entry: " + ex.Message);
        }
    }
}
