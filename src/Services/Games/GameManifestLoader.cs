using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Services.Games;

/// <summary>
/// Loads the per-game manifests embedded in this assembly as <c>Kaption.Games.*.json</c>.
/// </summary>
/// <remarks>
/// A manifest that fails to parse, or one this build's schema does not understand, is skipped with a
/// logged reason instead of taking the whole app down.
/// </remarks>
public static class GameManifestLoader
{
    public const string ResourcePrefix = "Kaption.Games.";

    /// <summary>Parses every bundled manifest; a file that cannot be used is logged and left out.</summary>
    public static IReadOnlyList<GameManifest> LoadEmbedded()
    {
        var assembly = typeof(GameManifestLoader).Assembly;
        var manifests = new List<GameManifest>();
        // Ordinal ordering makes the load order, and so any later tie-break, the same on every
        // machine.
        foreach (var name in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                                 && n.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(n => n, StringComparer.Ordinal))
        {
            // Every listed name comes from the assembly itself, so the stream exists for each.
            using var stream = assembly.GetManifestResourceStream(name);
            using var reader = new StreamReader(stream);
            var manifest = TryParse(reader.ReadToEnd(), name);
            if (manifest is not null) manifests.Add(manifest);
        }

        // Logged loudly: with no manifest at all every game falls back to the generic profile.
        if (manifests.Count == 0)
            Log.Error("No game manifests are embedded in this build; every game falls back to the generic profile.");
        return manifests;
    }

    /// <summary>Parses + validates one manifest document; null with a logged reason on any failure.</summary>
    public static GameManifest TryParse(string json, string source)
    {
        GameManifest manifest;
        try
        {
            // Source-generated context: a type missing from it throws NotSupportedException, which
            // is caught below.
            manifest = Parse(json);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            Log.Error($"Game manifest {source} does not parse: {ex.Message}");
            return null;
        }

        // A document that parses but breaks a rule is skipped the same way, with every problem
        // named at once.
        var problems = Problems(manifest);
        if (problems.Count == 0) return manifest;
        Log.Error($"Game manifest {source} skipped: {string.Join("; ", problems)}");
        return null;
    }

    /// <summary>Deserialises one manifest document; an empty document is an error.</summary>
    public static GameManifest Parse(string json) =>
        JsonSerializer.Deserialize(json, GameManifestJsonContext.Default.GameManifest)
        ?? throw new JsonException("empty manifest");

    /// <summary>
    /// Every way a parsed manifest is unusable, in one place so the logged reason names them all — an empty
    /// list means the manifest is usable.
    /// </summary>
    public static List<string> Problems(GameManifest m)
    {
        var problems = new List<string>();
        // Only schema 1 is understood; a newer manifest is skipped, not partly read.
        if (m.Schema != 1)
            problems.Add($"schema {m.Schema} is not supported by this build");
        // Id is only compared to GameId once all three are present, so a missing field gives one
        // message, not two.
        if (string.IsNullOrWhiteSpace(m.Id) || string.IsNullOrWhiteSpace(m.GameId) || string.IsNullOrWhiteSpace(m.Name))
            problems.Add("id, gameId and name are required");
        else if (!string.Equals(m.Id, m.GameId.ToLowerInvariant(), StringComparison.Ordinal))
            problems.Add($"id \"{m.Id}\" is not gameId \"{m.GameId}\" lower-cased");
        if (string.IsNullOrWhiteSpace(m.Status))
            problems.Add("status is required");
        if (m.Look is null || string.IsNullOrWhiteSpace(m.Look.Accent))
            problems.Add("look.accent is required");
        // Planned or withdrawn games may omit detection and layout because they never appear in
        // the picker.
        if (m.IsListed)
        {
            if (m.Detect is null)
                problems.Add("detect is required for a beta or live game");
            else if (m.Detect.RequireTitle && (m.Detect.WindowTitles is null || m.Detect.WindowTitles.Length == 0))
                problems.Add("detect.requireTitle needs at least one windowTitles entry");
            // Both rectangles are needed for a listed game; without either the overlay has no
            // region to read.
            if (m.Desktop?.Dialogue is null || m.Desktop.Answer is null)
                problems.Add("desktop.dialogue and desktop.answer are required for a beta or live game");
        }
        return problems;
    }
}
