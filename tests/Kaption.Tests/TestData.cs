using System.Runtime.CompilerServices;
using GI_Subtitles.Services.Data;

// The settings are one file for the whole process (ApiUrl points at each test's own listener): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kaption.Tests;

/// <summary>Moves the program's data folder to a fresh temporary one before any test runs.</summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "kaption-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void MoveDataFolder() => Environment.SetEnvironmentVariable(GameDataPaths.RootVariable, Root);
}
