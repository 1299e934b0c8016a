using System;
using System.Linq;

namespace GI_Subtitles.Common
{
    /// <summary>
    /// An end-to-end test run, started with --e2e: the program must leave the machine as it found
    /// it (no Run key, no uninstall hooks) and keeps its hints quiet unless asked.
    /// </summary>
    public static class E2EMode
    {
        public static bool IsActive { get; } =
            Environment.GetCommandLineArgs().Skip(1).Any(a => string.Equals(a, "--e2e", StringComparison.OrdinalIgnoreCase));
    }
}
