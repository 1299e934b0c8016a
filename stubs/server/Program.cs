// Stands in for the program's web back end, the server that the settings ApiUrl and AppUrl point at.
// Only the routes the program calls, on 127.0.0.1, working on files in its data folder (--data, default
// "data" beside the built server):
//   GET  /api/community/overlay               accepted fixes from overlay/<game>.<lang>.json, paged by since
//   POST /api/community/suggestions           kept in suggestions.json; a repeat answers 409
//   GET  /api/codes                           the game's redeem codes list, codes/<game>.json as it is
//   GET  /api/app/supported-versions          the newest pack per game and language, from app/supported-versions.json
//   GET  /api/app/release-notes               the release bundles of app/release-notes.json in one language, newest first
//   GET  /api/device/file-protection-key      always refused: no device key is issued here
//   POST /api/license/activate                always refused: no licence, session or key is issued here
//   GET  /api/packs/<game>/<lang>[/<name>]    the translation pack files in packs/<game>/<lang>/, listed or one
//   GET  /api/guess/standing                  the player's guess-game standing, guess/standing.json as it is
//   GET  /data/today/<name>                   the today card's schedule and periods, today/<name> as it is
//   GET  /api/cards/genshin/<uid>             a player's showcase, cards/genshin/<uid>.json; else 404 unknown_uid
// Start: dotnet run --project stubs/server -- --urls http://127.0.0.1:5080
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();
var data = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
Directory.CreateDirectory(Path.Combine(data, "overlay"));
Directory.CreateDirectory(Path.Combine(data, "codes"));
var suggestionsFile = Path.Combine(data, "suggestions.json");
var gate = new object();
app.Logger.LogInformation("Data folder: {Data}", data);

// The program sends its device session as a bearer token on every community call.
static bool HasSession(HttpRequest r) => r.Headers.Authorization.ToString() is { Length: > 7 } a && a.StartsWith("Bearer ");
static IResult Refuse(int status, string error, string message) => Results.Json(new { error, message }, statusCode: status);
static bool IsName(string s) => s.Length > 0 && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

app.MapGet("/api/community/overlay", (HttpRequest req, string game, string lang, string? since) =>
{
    if (!HasSession(req)) return Refuse(401, "unauthorized", "No session.");
    if (!IsName(game) || !IsName(lang)) return Refuse(400, "bad_request", "Unknown game or language.");
    DateTimeOffset from = DateTimeOffset.MinValue;
    if (since is not null && !DateTimeOffset.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out from))
        return Refuse(400, "bad_request", "since is not a time.");
    var file = Path.Combine(data, "overlay", $"{game}.{lang}.json");
    if (!File.Exists(file)) return Refuse(404, "not_offered", $"No community fixes for {game}/{lang}.");
    var entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(file), JsonSerializerOptions.Web) ?? [];
    return Results.Json(new
    {
        entries = entries.Where(e => e.AcceptedAt > from),
        until = entries.Count == 0 ? null : entries.Max(e => e.AcceptedAt).ToString("o", CultureInfo.InvariantCulture),
        // Without since the whole set is sent, and the program replaces what it holds.
        full = since is null,
    });
});

app.MapPost("/api/community/suggestions", (HttpRequest req, Suggestion s) =>
{
    if (!HasSession(req)) return Refuse(401, "unauthorized", "No session.");
    if (new[] { s.Game, s.Lang, s.EnText, s.SuggestedText }.Any(string.IsNullOrWhiteSpace))
        return Refuse(422, "incomplete", "game, lang, enText and suggestedText are needed.");
    lock (gate)
    {
        var kept = File.Exists(suggestionsFile)
            ? JsonSerializer.Deserialize<List<Suggestion>>(File.ReadAllText(suggestionsFile), JsonSerializerOptions.Web) ?? []
            : [];
        if (kept.Any(k => k.Game == s.Game && k.Lang == s.Lang && k.EnText == s.EnText && k.SuggestedText == s.SuggestedText))
            return Refuse(409, "duplicate", "This suggestion is already held.");
        kept.Add(s);
        File.WriteAllText(suggestionsFile, JsonSerializer.Serialize(kept, new JsonSerializerOptions(JsonSerializerOptions.Web) { WriteIndented = true }));
    }
    return Results.Created();
});

// Anonymous: the file is the answer the program parses ({"game", "checkedAt", "active": [...], "expired": [...]}).
app.MapGet("/api/codes", (string game) =>
{
    if (!IsName(game)) return Refuse(400, "bad_request", "Unknown game.");
    var file = Path.Combine(data, "codes", game + ".json");
    return File.Exists(file)
        ? Results.Text(File.ReadAllText(file), "application/json")
        : Refuse(404, "not_offered", $"No codes list for {game}.");
});

// Anonymous, for the dashboard. Both files are JSON arrays: supported-versions.json of {"game", "language",
// "pack_version", "game_version"}, release-notes.json of bundles ({"release_id", "language", "game", "game_version",
// "kind", "published_at" in Unix seconds, "facts": {"new_lines"}, "content": {"tagline"}, ...}). Answers are {"items": [...]}.
Directory.CreateDirectory(Path.Combine(data, "app"));
JsonArray Items(string file)
{
    var path = Path.Combine(data, "app", file);
    return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsArray() ?? [] : [];
}
app.MapGet("/api/app/supported-versions", () => Results.Json(new { items = Items("supported-versions.json") }));
app.MapGet("/api/app/release-notes", (string language, int? limit) => Results.Json(new
{
    items = Items("release-notes.json")
        .Where(n => string.Equals((string?)n?["language"], language, StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(n => (long?)n?["published_at"] ?? 0)
        .Take(Math.Max(1, limit ?? 20)),
}));

app.MapGet("/api/device/file-protection-key", () => Refuse(403, "no_device_key", "This stand-in issues no device key."));
app.MapPost("/api/license/activate", () => Refuse(403, "no_licence", "This stand-in issues no licence."));

// Pack files, from packs/<game>/<lang>/ (the files the program puts in its game folder; version.txt there
// names the pack's version and is not served itself):
//   GET  /api/packs/{game}/{lang}             those files by name: version, sha256, size
//   GET  /api/packs/{game}/{lang}/{name}      one of them as it is
string? PackFile(string game, string lang, string name) =>
    IsName(game) && IsName(lang) && Path.GetFileName(name) == name && name != "version.txt"
        ? Path.Combine(data, "packs", game, lang, name) : null;

app.MapGet("/api/packs/{game}/{lang}", (HttpRequest req, string game, string lang) =>
{
    if (!HasSession(req)) return Refuse(401, "unauthorized", "No session.");
    if (PackFile(game, lang, "") is not { } dir || !Directory.Exists(dir))
        return Refuse(404, "not_offered", $"No pack for {game}/{lang}.");
    var versionFile = Path.Combine(dir, "version.txt");
    var version = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "";
    return Results.Json(Directory.EnumerateFiles(dir).Where(f => f != versionFile).ToDictionary(f => Path.GetFileName(f),
        f => new { version, sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(f))),
                   size = new FileInfo(f).Length }));
});

app.MapGet("/api/packs/{game}/{lang}/{name}", (HttpRequest req, string game, string lang, string name) =>
{
    if (!HasSession(req)) return Refuse(401, "unauthorized", "No session.");
    return PackFile(game, lang, name) is { } file && File.Exists(file)
        ? Results.File(file, "application/octet-stream")
        : Refuse(404, "not_found", $"No file {name} in the {game}/{lang} pack.");
});

// The guess game's standing, with a session: the file is the answer the program parses ({"period", "global",
// "games", "today", "poll", ...}); without one the answer holds no standing.
app.MapGet("/api/guess/standing", (HttpRequest req) =>
{
    if (!HasSession(req)) return Refuse(401, "unauthorized", "No session.");
    var file = Path.Combine(data, "guess", "standing.json");
    return Results.Text(File.Exists(file) ? File.ReadAllText(file) : "{}", "application/json");
});
// The today and farm cards: the files the site serves at AppUrl, data/today/<name> as it is
// (genshin.json, the domain schedule; week.json, the periods), and a player's showcase at ApiUrl from
// cards/genshin/<uid>.json; a UID with no file gets the 404 unknown_uid answer the program sorts.
app.MapGet("/data/today/{name}", (string name) =>
    Path.GetFileName(name) == name && Path.Combine(data, "today", name) is var file && File.Exists(file)
        ? Results.Text(File.ReadAllText(file), "application/json")
        : Refuse(404, "not_found", $"No today file {name}."));
app.MapGet("/api/cards/genshin/{uid}", (string uid) =>
    IsName(uid) && Path.Combine(data, "cards", "genshin", uid + ".json") is var file && File.Exists(file)
        ? Results.Text(File.ReadAllText(file), "application/json")
        : Refuse(404, "unknown_uid", "No player has this UID."));

app.Run();

/// <summary>One accepted fix, as the overlay file holds it and the program reads it.</summary>
record Entry(string En, string Target, DateTimeOffset AcceptedAt);

/// <summary>A suggestion as the program sends it.</summary>
record Suggestion(string Game, string Lang, string EnText, string CurrentText, string SuggestedText,
    string? Speaker, string? ContextPrev, string? Note);
