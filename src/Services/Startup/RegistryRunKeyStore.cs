/*
 * Reads, writes and removes string entries under the current user's Run registry key, opening the
 * key afresh for each call and closing it before returning.
 */
using Microsoft.Win32;

namespace GI_Subtitles.Services.Startup;

public sealed class RegistryRunKeyStore : IRunKeyStore
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public IReadOnlyDictionary<string, string> ReadAll()
    {
        // Names compare ignoring case, as registry value names do; a missing Run key yields this
        // empty map.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
        if (key is null)
            return map;

        foreach (var name in key.GetValueNames())
        {
            // Values that are not strings are skipped, and %VAR% references stay unexpanded.
            if (key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string cmd)
                map[name] = cmd;
        }
        return map;
    }

    public void Set(string name, string command)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
        key.SetValue(name, command, RegistryValueKind.String);
    }

    public void Delete(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
        key?.DeleteValue(name, false);
    }
}
